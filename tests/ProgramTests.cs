/*
 * Exercises the uninstall program's Main against registry trees that the constructor wipes before
 * each test, so every Fact starts from empty Software keys. Associate and Record seed file
 * associations and uninstall records. Run calls Main in-process while a timer logs and answers
 * each message box, and SetDefaultChild runs it as a separate mono process with input piped in.
 * Tests then check exit codes, which registry values survive, the logged box texts, and which
 * marker files an uninstall command created in the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// Runs under `make test`, which points Mono's registry at a fresh folder for the run.
public class ProgramTests
{
    /// <summary>
    /// The ProgId the tests register and expect to be removed; each of the four lists below holds
    /// it next to a second entry that must survive.
    /// </summary>
    const string ProgId = "KaraokeBox.Audio";
    static readonly string[] ProgIdLists = {
        @"Software\Classes\.mp3\OpenWithProgids", @"Software\Classes\.flac\OpenWithProgids",
        @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.mp3\OpenWithProgids",
        @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.flac\OpenWithProgids" };
    /// <summary>
    /// A fresh temp folder per test instance; uninstall commands touch marker files here, so its
    /// file list shows which command ran.
    /// </summary>
    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
    readonly List<string> boxes = new List<string>();

    public ProgramTests()
    {
        // xUnit builds a new instance for each test, so this wipe runs before every Fact; false
        // lets it pass when the trees don't exist.
        Registry.CurrentUser.DeleteSubKeyTree("Software", false);
        Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
    }

    // Calls Main in-process. Each message box it shows is kept as "caption: text" and answered
    // with the button whose text holds `answer`, else with OK. Mono keeps a box's text in the
    // private field msgbox_text: it draws the message in no control.
    int Run(string answer, params string[] args)
    {
        using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
        {
            // Tick runs on the message loop a modal box pumps, so it fires while Main is blocked
            // in the box; ToList snapshots the forms because clicking closes them and changes
            // OpenForms.
            timer.Tick += (s, e) =>
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().ToList())
                {
                    boxes.Add(box.Text + ": " + box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box));
                    // When no button text contains answer it falls back to OK, and First throws if
                    // neither exists.
                    var buttons = box.Controls.OfType<Button>();
                    (buttons.FirstOrDefault(b => b.Text.Contains(answer)) ?? buttons.First(b => b.Text.Contains("OK"))).PerformClick();
                }
            };
            timer.Start();
            // Main's return value is unboxed as the exit code; args goes in as the one element of
            // the parameter array.
            return (int)Assembly.Load("uninstall").EntryPoint.Invoke(null, new object[] { args });
        }
    }

    static void Associate()
    {
        // The ProgId key with its open command is what AssertAssociated treats as the association
        // being present.
        Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + ProgId + @"\shell\open\command").SetValue("", "KaraokeBox.exe \"%1\"");
        foreach (string path in ProgIdLists)
            using (var k = Registry.CurrentUser.CreateSubKey(path)) { k.SetValue(ProgId, ""); k.SetValue("Other.Player", ""); }
    }

    static void AssertAssociated(bool associated)
    {
        // Associated means the ProgId key exists and every list holds the ProgId value;
        // Other.Player must remain either way.
        using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + ProgId)) Assert.Equal(associated, k != null);
        foreach (string path in ProgIdLists)
            using (var k = Registry.CurrentUser.OpenSubKey(path))
            {
                Assert.Equal(associated, k.GetValue(ProgId) != null);
                Assert.NotNull(k.GetValue("Other.Player"));
            }
    }

    static void Record(RegistryKey root, string software, string displayName, string uninstallString)
    {
        // The software argument picks the view, e.g. SOFTWARE\WOW6432Node for the 32-bit uninstall
        // list.
        using (var k = root.CreateSubKey(software + @"\Microsoft\Windows\CurrentVersion\Uninstall\KaraokeBox"))
        {
            k.SetValue("DisplayName", displayName);
            k.SetValue("UninstallString", uninstallString);
        }
    }

    [Fact]
    public void ClearAssociation_RemovesOnlyItsOwnKeys_AndPassesWithNothingRegistered()
    {
        Associate();
        Assert.Equal(0, Run("OK", "--clear-association"));
        AssertAssociated(false);
        // A second run with nothing registered must still exit 0 and show no box.
        Assert.Equal(0, Run("OK", "--clear-association"));
        Assert.Empty(boxes);
    }

    // The stand-in dialog reads standard input, so these run uninstall.exe as a child process
    // with no display, so that a message box fails at once instead of waiting for an answer.
    static (int, string) SetDefaultChild(string target, string input)
    {
        var psi = new ProcessStartInfo("mono", "\"" + Assembly.Load("uninstall").Location + "\" --set-default " + target)
        { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        psi.EnvironmentVariables.Remove("DISPLAY");
        using (var p = Process.Start(psi))
        {
            // Closing stdin lets the child see end of input; with empty input both later calls
            // expect exit 3.
            p.StandardInput.Write(input);
            p.StandardInput.Close();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, output);
        }
    }

    [Fact]
    public void SetDefault_HandsTheTypeToTheDialog_AndMapsItsResult()
    {
        var (code, output) = SetDefaultChild("song.FLAC", "Player\n");
        Assert.Equal(0, code);
        // The ProgId passed to the dialog keeps the target's extension as written, FLAC here, not
        // lowercased.
        Assert.Contains("KaraokeBox.FLAC (flags 3)", output);
        Assert.Equal(3, SetDefaultChild(".mp3", "").Item1);
        Assert.Equal(3, SetDefaultChild("../song.mp3", "").Item1);
    }

    [Fact]
    public void SetDefault_RefusesUnsupportedAndUnrecognisedTypes()
    {
        // An unsupported extension and a name with no extension both exit 2 and show exactly one
        // box each.
        Assert.Equal(2, Run("OK", "--set-default", ".txt"));
        Assert.Equal(2, Run("OK", "--set-default", "song"));
        Assert.Equal(2, boxes.Count);
        Assert.StartsWith("KaraokeBox: 暂不支持为 .txt 设置关联", boxes[0]);
        Assert.Equal("KaraokeBox: 无法识别的文件类型：song", boxes[1]);
    }

    [Fact]
    public void Uninstall_NoKeepsEverything_YesClearsAndStartsTheFirstHklmRecordWithACommand()
    {
        Associate();
        // The first HKLM record has no command, so the expected pick is the WOW6432Node one; the
        // HKCU command must not run.
        Record(Registry.LocalMachine, "SOFTWARE", "KaraokeBox 2.1", "");
        Record(Registry.LocalMachine, @"SOFTWARE\WOW6432Node", "KaraokeBox 2.1", "touch " + dir + "/hklm");
        Record(Registry.CurrentUser, "SOFTWARE", "KaraokeBox 2.1", "touch " + dir + "/hkcu");

        Assert.Equal(0, Run("No"));
        // Gives any wrongly started command time to create its marker before the folder is
        // checked.
        Thread.Sleep(500);
        AssertAssociated(true);
        Assert.Empty(Directory.GetFiles(dir));

        Assert.Equal(0, Run("Yes"));
        AssertAssociated(false);
        // Polls for up to ten seconds, since the command runs in a separate process.
        for (int i = 0; i < 100 && !File.Exists(dir + "/hklm"); i++) Thread.Sleep(100);
        Assert.Equal(new[] { dir + "/hklm" }, Directory.GetFiles(dir));
        Assert.All(boxes, box => Assert.StartsWith("卸载 KaraokeBox: ", box));
    }

    [Fact]
    public void Uninstall_ReportsAMissingRecordAndAFailedStart()
    {
        // A DisplayName without the app name doesn't count, and a matching record with an empty
        // command is reported as not found: exit 1.
        Record(Registry.LocalMachine, "SOFTWARE", "Karaoke Player", "touch " + dir + "/other");
        Record(Registry.CurrentUser, "SOFTWARE", "KaraokeBox 2.1", "");
        Assert.Equal(1, Run("Yes"));
        Assert.StartsWith("KaraokeBox: 未找到 KaraokeBox 的安装记录", Assert.Single(boxes));

        Record(Registry.CurrentUser, "SOFTWARE", "KaraokeBox 2.1", "touch " + dir + "/hkcu");
        string path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", "/usr/bin:/bin");
        // With PATH narrowed, Main is expected to exit 4 with a start-failure box; finally
        // restores PATH for later tests.
        try { Assert.Equal(4, Run("Yes")); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        Assert.StartsWith("KaraokeBox: 启动卸载程序失败：", boxes.Last());
        Assert.Empty(Directory.GetFiles(dir));
    }
}
