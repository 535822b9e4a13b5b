/*
 * Runs a lone copy of OmniPOS.Installer.exe, either silently or through its wizard driven by
 * xdotool keystrokes. Every check compares what the installer leaves on disk against the build
 * output of OmniPOS.Desktop, against shortcut files, or against Mono's file-backed registry.
 * Shortcuts are written asynchronously, so WaitForFile polls for them. InstallInto depends on the
 * wizard's tab order: it leaves the Install button focused, and the folder field is one Shift+Tab
 * away.
 */
using System.Diagnostics;
using System.Xml.Linq;
using Xunit;

namespace OmniPOS.Tests;

/// <summary>
/// A copy of the built OmniPOS.Installer.exe alone, so that all it installs comes from its own
/// resources, run with the working folder in the temp folder and stubs/ (powershell.exe) on PATH.
/// </summary>
public class InstallerTests : MonoTest
{
    private const string Title = "^OmniPOS Enterprise Edition v5.4.0 Setup$";
    /// <summary>
    /// StartMono strips every XDG_ variable and sets HOME, so this default install folder always
    /// resolves under the test's Home.
    /// </summary>
    private string InstallDir => Path.Combine(Home, ".local", "share", "Programs", "OmniPOS");
    private string DesktopShortcut => Path.Combine(Home, "Desktop", "OmniPOS Enterprise.lnk");

    private Process StartInstaller(params string[] args)
    {
        string setup = Path.Combine(Temp, "setup", "OmniPOS.Installer.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(setup)!);
        // Overwriting is allowed because I7 starts the installer twice.
        File.Copy(Path.Combine(BuildDir("OmniPOS.Installer"), "OmniPOS.Installer.exe"), setup, true);
        // The Desktop folder has to exist before the desktop shortcut can be saved into it.
        Directory.CreateDirectory(Path.Combine(Home, "Desktop"));
        // The stubs folder comes first on the Unix-style PATH, so its powershell is found before
        // any other.
        string path = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        // The working folder is Temp, and I1 expects the Start menu shortcuts under Temp/Programs.
        return StartMono(setup, Temp, new Dictionary<string, string> { ["PATH"] = path }, args);
    }

    /// <summary>Shortcuts are saved by a process that the installer does not wait for.</summary>
    private static string WaitForFile(string path)
    {
        // Polls every 250 ms for at most 30 s; the extra sleep afterwards gives the writer time to
        // finish. If the file never appears, ReadAllText throws.
        for (var watch = Stopwatch.StartNew(); !File.Exists(path) && watch.Elapsed < TimeSpan.FromSeconds(30);) Thread.Sleep(250);
        Thread.Sleep(250);
        return File.ReadAllText(path);
    }

    private void AssertBuiltFilesInstalled(params string[] names)
    {
        foreach (string name in names)
        {
            Assert.Equal(File.ReadAllBytes(Path.Combine(BuildDir("OmniPOS.Desktop"), name)), File.ReadAllBytes(Path.Combine(InstallDir, name)));
        }
    }

    /// <summary>Gives the wizard the keyboard, with its Install button focused.</summary>
    private string FocusWizard()
    {
        string window = WaitForWindow(Title);
        Xdotool("windowfocus", window);
        return window;
    }

    /// <summary>Types into the folder field, which Shift+Tab reaches from the focused Install, then presses Install.</summary>
    private void InstallInto(string folder)
    {
        FocusWizard();
        // ctrl+a followed by BackSpace clears the default path before anything new is typed.
        Xdotool("key", "shift+Tab", "ctrl+a", "BackSpace");
        // An empty folder just leaves the field cleared, which is the case I2 tests.
        if (folder.Length > 0) Xdotool("type", folder);
        Xdotool("key", "Tab", "Return");
    }

    /// <summary>Whether a pixel of this colour is on the screen within a few seconds.</summary>
    private static bool ScreenShows(byte red, byte green, byte blue)
    {
        for (var watch = Stopwatch.StartNew(); watch.Elapsed < TimeSpan.FromSeconds(10); Thread.Sleep(250))
        {
            // ImageMagick's import dumps the whole root window to stdout as raw 8-bit RGB triples.
            using var capture = Process.Start(new ProcessStartInfo("import", "-window root -depth 8 rgb:-") { RedirectStandardOutput = true })!;
            var screen = new MemoryStream();
            capture.StandardOutput.BaseStream.CopyTo(screen);
            byte[] rgb = screen.ToArray();
            // The bound i + 2 < Length keeps any trailing partial triple from being read.
            for (int i = 0; i + 2 < rgb.Length; i += 3)
            {
                if (rgb[i] == red && rgb[i + 1] == green && rgb[i + 2] == blue) return true;
            }
        }
        return false;
    }

    [Fact]
    public void I7_SilentInstallCopiesTheBuiltProgramAndMakesTheDesktopShortcutElseFails()
    {
        var setup = StartInstaller("/S");
        string exe = Path.Combine(InstallDir, "OmniPOS.exe");
        // The trailing newline makes sure the target is exactly OmniPOS.exe and not just a longer
        // path that starts with it.
        Assert.Contains("TargetPath=" + exe + "\n", WaitForFile(DesktopShortcut));
        AssertBuiltFilesInstalled("OmniPOS.exe", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll");
        Assert.True(setup.WaitForExit(30000));
        Assert.Equal(0, setup.ExitCode);

        File.Delete(Path.Combine(InstallDir, "index.html"));
        // Turning index.html into a directory makes the second install fail, and /silent must then
        // end with exit code 1.
        Directory.CreateDirectory(Path.Combine(InstallDir, "index.html"));
        setup = StartInstaller("/silent");
        Assert.True(setup.WaitForExit(30000));
        Assert.Equal(1, setup.ExitCode);
    }

    [Fact]
    public async Task I1_I3_I4_I5_WizardInstallsMakesShortcutsRegistersAndLaunches()
    {
        // Mono keeps the registry as folders of values.xml files, so the uninstall entry can be
        // read back as XML.
        string uninstall = Path.Combine(Home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall");
        Directory.CreateDirectory(uninstall);
        StartInstaller();
        string window = FocusWizard();
        Xdotool("key", "Return");
        // The finished message is the name of a label's window.
        WaitForWindow("^Installation finished successfully! Click Finish to complete.$");

        AssertBuiltFilesInstalled("OmniPOS.exe", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "index.html", "OmniPOS.ico", "icon.png");
        Assert.Contains("OmniPOS Enterprise Edition v5.4.0", File.ReadAllText(Path.Combine(InstallDir, "README.txt")));
        string exe = Path.Combine(InstallDir, "OmniPOS.exe"), startMenu = Path.Combine(Temp, "Programs", "OmniPOS Enterprise");
        Assert.Contains("TargetPath=" + exe + "\n", WaitForFile(DesktopShortcut));
        Assert.Contains("TargetPath=" + exe + "\n", WaitForFile(Path.Combine(startMenu, "OmniPOS Enterprise.lnk")));
        Assert.Contains("TargetPath=" + Path.Combine(InstallDir, "uninstall.exe") + "\n", WaitForFile(Path.Combine(startMenu, "Uninstall OmniPOS.lnk")));

        var values = XDocument.Load(Path.Combine(uninstall, "omnipos", "values.xml")).Root!.Elements("value")
            .ToDictionary(v => (string)v.Attribute("name")!, v => v.Value);
        Assert.Equal("OmniPOS Enterprise Edition", values["DisplayName"]);
        Assert.Equal(InstallDir, values["InstallLocation"]);
        Assert.Equal("\"" + Path.Combine(InstallDir, "uninstall.exe") + "\"", values["UninstallString"]);
        Assert.Equal(Path.Combine(InstallDir, "OmniPOS.ico"), values["DisplayIcon"]);

        Xdotool("windowfocus", window);
        // Return on the finished wizard launches the installed program, which ping then confirms.
        Xdotool("key", "Return");
        var ping = await GetAsync("http://127.0.0.1:18080/ping");
        Assert.Contains("OmniPOS Desktop Host Service", await ping.Content.ReadAsStringAsync());
    }

    [Fact]
    public void I2_EmptyFolderIsRefused()
    {
        StartInstaller();
        InstallInto("");
        WaitForWindow("^Notice$");
        // A refused folder must not create the default install folder.
        Assert.False(Directory.Exists(InstallDir));
    }

    [Fact]
    public void I6_InstallErrorTurnsTheStatusRedAndShowsTheDialog()
    {
        string file = Path.Combine(Temp, "not-a-folder");
        File.WriteAllText(file, "");
        StartInstaller();
        // The target lies below a plain file, so creating the folder fails.
        InstallInto(Path.Combine(file, "OmniPOS"));
        Xdotool("windowfocus", WaitForWindow("^Setup Error$"));
        Xdotool("key", "Return");
        WaitForWindow("^Installation error: ");

        // 239, 68, 68 is the RGB value the status text is checked for once the error is shown.
        Assert.True(ScreenShows(239, 68, 68), "no red status");
    }
}
