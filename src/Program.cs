/*
 * Dispatches on command-line arguments to one of three actions: showing the Windows Open With
 * dialog for a supported audio extension, silently deleting this app's per-user association
 * entries, or confirming and then launching the registered uninstaller. The uninstall path runs
 * the association cleanup before starting the uninstaller. Exit codes are 0 for success or a
 * declined prompt, 1 when no install record exists, 2 for an unrecognized or unsupported type, 3
 * when the dialog fails, and 4 when the uninstaller cannot start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// KaraokeBox 卸载与打开方式管理程序。
/// 调用方式：
///   uninstall.exe                      → 弹卸载确认框，并启动已登记的卸载程序
///   uninstall.exe --set-default .mp3   → 弹「打开方式」选择框（也可传入单个文件路径）
///   uninstall.exe --clear-association  → 静默清除本应用的打开方式关联
/// </summary>
static class Program
{
    private const string ProgId = "KaraokeBox.Audio";
    private const string AppDisplayName = "KaraokeBox";
    private const uint OAIF_ALLOW_REGISTRATION = 1u;
    private const uint OAIF_REGISTER_EXT = 2u;
    /// <summary>
    /// Entries are lowercase because SetDefault lowercases its input before looking it up here, and
    /// ClearAssociation walks every entry.
    /// </summary>
    private static readonly string[] Extensions = { ".mp3", ".wav", ".flac", ".m4a" };

    /// <summary>
    /// The sequential Unicode layout matches the native structure that SHOpenWithDialog reads, so
    /// the field order must stay as it is.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OPENASINFO
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string pcszFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcszClass;
        public uint oaifInFlags;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHOpenWithDialog(IntPtr hWndParent, ref OPENASINFO info);

    [STAThread]
    static int Main(string[] args)
    {
        // Arguments after the second are ignored, and --clear-association is recognized only when
        // it is the sole argument; no arguments or any other input falls through to the uninstall
        // prompt.
        if (args.Length >= 2 && args[0] == "--set-default")
            return SetDefault(args[1]);
        if (args.Length == 1 && args[0] == "--clear-association") { ClearAssociation(); return 0; }
        return UninstallFlow();
    }

    private static int SetDefault(string target)
    {
        string ext = target;
        // A value starting with "." and holding no folder separator is used as the extension itself.
        // Anything else is treated as a file path, so "song.FLAC" and "../song.FLAC" give ".FLAC",
        // which is lowercased only for the support check.
        if (string.IsNullOrEmpty(ext) || !ext.StartsWith(".", StringComparison.Ordinal) || ext.IndexOfAny(new[] { '\\', '/' }) >= 0)
            ext = Path.GetExtension(ext);
        if (string.IsNullOrEmpty(ext)) { MessageBox("无法识别的文件类型：" + target); return 2; }
        if (Array.IndexOf(Extensions, ext.ToLowerInvariant()) < 0) { MessageBox("暂不支持为 " + ext + " 设置关联（支持 mp3/wav/flac/m4a）"); return 2; }

        // The file name exists only to carry the extension, so ".flac" becomes "KaraokeBox.flac",
        // with the caller's original casing kept.
        var info = new OPENASINFO
        {
            pcszFile = AppDisplayName + ext,
            // 不指定 pcszClass：由对话框按扩展名列出可选的应用程序。
            pcszClass = null,
            oaifInFlags = OAIF_ALLOW_REGISTRATION | OAIF_REGISTER_EXT,
        };
        int hr = SHOpenWithDialog(IntPtr.Zero, ref info);
        // Any nonzero HRESULT from the dialog is reported as exit code 3.
        return hr == 0 ? 0 : 3;
    }

    /// <summary>清除本应用在 HKCU 下的 ProgId 与扩展名打开方式（静默）。</summary>
    private static void ClearAssociation()
    {
        try
        {
            // Passing false means a missing key is not an error. If this call throws, the outer
            // catch skips the whole extension loop.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + ProgId, false);
            foreach (string ext in Extensions)
            {
                // RemoveProgIdValue catches its own errors, so a failure on one extension still
                // lets the remaining keys be cleaned.
                RemoveProgIdValue(@"Software\Classes\" + ext + @"\OpenWithProgids");
                RemoveProgIdValue(@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\" + ext + @"\OpenWithProgids");
            }
        }
        catch (Exception ex) { Log("清理关联异常: " + ex.Message); }
    }

    private static void RemoveProgIdValue(string keyPath)
    {
        try
        {
            using (var k = Registry.CurrentUser.OpenSubKey(keyPath, true))
            {
                // The key is opened writable. A missing key returns null and is skipped.
                if (k != null && k.GetValue(ProgId) != null)
                    k.DeleteValue(ProgId, false);
            }
        }
        catch (Exception ex) { Log("删除 " + keyPath + " 值失败: " + ex.Message); }
    }

    private static int UninstallFlow()
    {
        string uninstallString = FindUninstallString();
        if (string.IsNullOrEmpty(uninstallString))
        {
            MessageBox("未找到 KaraokeBox 的安装记录（可能已卸载或安装信息缺失）。");
            return 1;
        }

        var result = System.Windows.Forms.MessageBox.Show(
            "确定要卸载 KaraokeBox 吗？\n\n本机保存的歌曲与模型文件将保留。",
            "卸载 KaraokeBox", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        // Answering No or closing the box returns 0, the same code as success.
        if (result != DialogResult.Yes) return 0;

        // 卸载前先清除「打开方式」关联，避免关联残留在右键菜单里。
        ClearAssociation();

        try
        {
            // The registered string may contain quoted paths and arguments, so cmd parses it. The
            // process is not awaited, and 0 is returned as soon as it starts.
            var psi = new ProcessStartInfo { FileName = "cmd.exe", Arguments = "/c " + uninstallString, UseShellExecute = false, CreateNoWindow = true };
            Process.Start(psi);
        }
        catch (Exception ex) { MessageBox("启动卸载程序失败：" + ex.Message); return 4; }
        return 0;
    }

    private static string FindUninstallString()
    {
        string[] subkeys = {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };
        // HKLM is searched before HKCU, and the native view before WOW6432Node. The first
        // DisplayName that starts with "KaraokeBox", ignoring case, and has a non-empty
        // UninstallString wins, so "KaraokeBox Beta" also matches. A matching entry with an empty
        // string is passed over.
        foreach (RegistryKey root in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            foreach (string sub in subkeys)
            {
                using (var key = root.OpenSubKey(sub))
                {
                    if (key == null) continue;
                    foreach (string name in key.GetSubKeyNames())
                    {
                        using (var sk = key.OpenSubKey(name))
                        {
                            if (sk == null) continue;
                            string display = sk.GetValue("DisplayName") as string;
                            if (display != null && display.StartsWith(AppDisplayName, StringComparison.OrdinalIgnoreCase))
                            {
                                string s = sk.GetValue("UninstallString") as string;
                                if (!string.IsNullOrEmpty(s)) return s;
                            }
                        }
                    }
                }
            }
        }
        // UninstallFlow treats null as "not installed" and exits with 1.
        return null;
    }

    /// <summary>
    /// This helper shadows the Forms class name, which is why Forms calls elsewhere use the fully
    /// qualified name.
    /// </summary>
    private static void MessageBox(string text)
    {
        System.Windows.Forms.MessageBox.Show(text, AppDisplayName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
    }

    private static void Log(string message)
    {
        // Failures while writing the log are swallowed, so logging can never break cleanup.
        try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "karaokebox-uninstall.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + message + Environment.NewLine); }
        catch { }
    }
}
