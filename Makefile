XUNIT = $(HOME)/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe

all: stubs/libshell32.so
	dotnet build src

stubs/libshell32.so: stubs/shell32.c
	gcc -shared -fPIC -o $@ $<

# Each run gets its own registry (HKCU under HOME, HKLM under MONO_REGISTRY_PATH).
test: stubs/libshell32.so
	dotnet build tests  # builds the program too, through its ProjectReference
	T=$$(mktemp -d) && HOME=$$T MONO_REGISTRY_PATH=$$T/hklm PATH=$(CURDIR)/stubs:$$PATH \
	LD_LIBRARY_PATH=$(CURDIR)/stubs xvfb-run -a mono $(XUNIT) tests/bin/Debug/net48/UninstallTests.dll

.PHONY: all test
