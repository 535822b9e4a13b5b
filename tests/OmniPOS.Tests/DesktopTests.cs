/*
 * Runs OmniPOS.exe, in a fresh copy of its build folder, against its local web server on
 * 127.0.0.1. Each test starts the program, waits for its main window when that matters, and then
 * checks the HTTP answers through MonoTest.GetAsync, which retries until the server is up. Tests
 * that need more than one run, or that change the build copy between runs, call StopAll first so
 * that the port is free again. The tests cover page lookup, icons, the manifest, the fallback to
 * another port, a failing engine, and assemblies kept in lib.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace OmniPOS.Tests;

/// <summary>OmniPOS.exe started under Mono from a copy of its build folder.</summary>
public class DesktopTests : MonoTest
{
    private const string Url = "http://127.0.0.1:18080/";
    /// <summary>
    /// The anchors matter because WaitForWindow matches window names by pattern and Mono also names
    /// control windows after their text, so a looser pattern could match a control instead of the
    /// main window.
    /// </summary>
    private const string Title = "^OmniPOS Enterprise Edition - Point of Sale$";

    /// <summary>
    /// StartMono uses the exe's own folder as the working folder when none is given, so the program
    /// runs inside the copied build.
    /// </summary>
    private Process StartDesktop(string app, IDictionary<string, string>? env = null) =>
        StartMono(Path.Combine(app, "OmniPOS.exe"), null, env);

    [Fact]
    public async Task D1_StartOpensTheWindowOnTheServedPage()
    {
        StartDesktop(CopyDesktopBuild());
        WaitForWindow(Title);
        string page = await (await GetAsync(Url)).Content.ReadAsStringAsync();
        Assert.Contains("<title>OmniPOS Enterprise</title>", page);
    }

    [Fact]
    public async Task D2_ClientRoutesGetThePageUncached()
    {
        StartDesktop(CopyDesktopBuild());
        var response = await GetAsync(Url + "settings");
        Assert.Equal("text/html; charset=utf-8", response.Content.Headers.ContentType!.ToString());
        // NonValidated returns the header value exactly as it was sent, so the whole directive
        // list is compared as one string.
        Assert.Equal("no-cache, no-store, must-revalidate", response.Headers.NonValidated["Cache-Control"].ToString());
        Assert.Contains("<title>OmniPOS Enterprise</title>", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task D3_PageComesFromTheFirstOfFourPlacesElseTheCloud()
    {
        string app = CopyDesktopBuild();
        // Listed from most to least preferred, which is the order the loop below expects.
        string[] places = { "dist-binaries/index.html", "dist/index.html", "apps-script/dist/index.html", "index.html" };
        foreach (string place in places)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(app, place))!);
            File.WriteAllText(Path.Combine(app, place), "<html>page at " + place + "</html>");
        }
        // Each pass has to see the first file still on disk; for example, once
        // dist-binaries/index.html is deleted, the next run must serve dist/index.html.
        foreach (string place in places)
        {
            StartDesktop(app);
            Assert.Equal("<html>page at " + place + "</html>", await (await GetAsync(Url)).Content.ReadAsStringAsync());
            // Without this the previous instance would keep port 18080 and would answer the next
            // request.
            StopAll();
            File.Delete(Path.Combine(app, place));
        }
        StartDesktop(app);
        // With all four files deleted, the served page points to the cloud address instead.
        Assert.Contains("url=https://cloud-terminal.example/app/", await (await GetAsync(Url)).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task D4_IconsAreServedAndMissingOnesAre404()
    {
        string app = CopyDesktopBuild();
        // icon.png is removed from the copy, yet favicon.ico must still return the bytes of
        // OmniPOS.ico, and an unknown name such as logo.png must get a 404.
        File.Delete(Path.Combine(app, "icon.png"));
        StartDesktop(app);
        var ico = await GetAsync(Url + "favicon.ico");
        Assert.Equal("image/x-icon", ico.Content.Headers.ContentType!.ToString());
        Assert.Equal(File.ReadAllBytes(Path.Combine(app, "OmniPOS.ico")), await ico.Content.ReadAsByteArrayAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await GetAsync(Url + "logo.png")).StatusCode);
    }

    [Fact]
    public async Task D5_ManifestIsServedUnderBothNames()
    {
        StartDesktop(CopyDesktopBuild());
        foreach (string name in new[] { "manifest.json", "manifest.webmanifest" })
        {
            var response = await GetAsync(Url + name);
            Assert.Equal("application/manifest+json", response.Content.Headers.ContentType!.ToString());
            Assert.Contains("\"start_url\":\"/\"", await response.Content.ReadAsStringAsync());
        }
    }

    [Fact]
    public async Task D6_PingAnswersTheService()
    {
        StartDesktop(CopyDesktopBuild());
        var response = await GetAsync(Url + "ping");
        Assert.Equal("{\"status\":\"ok\",\"service\":\"OmniPOS Desktop Host Service\"}", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task D7_TakenPortFallsBackToTheNextAndNoFreePortEndsWithTheReason()
    {
        // Only 18080 is held at first, so the program has to come up on 18081; the other 19
        // listeners are started only for the second run.
        var held = Enumerable.Range(18080, 20).Select(port => new TcpListener(IPAddress.Loopback, port)).ToList();
        held[0].Start();
        try
        {
            string app = CopyDesktopBuild();
            StartDesktop(app);
            WaitForWindow(Title);
            var response = await GetAsync("http://127.0.0.1:18081/ping");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // This frees 18081 before every port from 18080 to 18099 is taken.
            StopAll();

            held.Skip(1).ToList().ForEach(listener => listener.Start());
            var desktop = StartDesktop(app);
            // The notice needs focus, or the Return key would go to some other window.
            Xdotool("windowfocus", WaitForWindow("^OmniPOS Enterprise Notice$"));
            Xdotool("key", "Return");
            Assert.True(desktop.WaitForExit(30000));
            Assert.Equal(1, desktop.ExitCode);
        }
        finally
        {
            // Runs even after a failed assertion, so later tests are not left without their ports.
            held.ForEach(listener => listener.Stop());
        }
    }

    [Fact]
    public void D11_EngineFailureShowsTheNotice()
    {
        string file = Path.Combine(Temp, "not-a-folder");
        File.WriteAllText(file, "");
        // XDG_DATA_HOME points below a plain file, so no folder can be created there, and the
        // engine set-up must fail and show the notice.
        StartDesktop(CopyDesktopBuild(), new Dictionary<string, string> { ["XDG_DATA_HOME"] = Path.Combine(file, "data") });
        WaitForWindow("^OmniPOS Enterprise Notice$");
    }

    [Fact]
    public async Task D12_WebView2AssembliesAreFoundInLib()
    {
        string app = CopyDesktopBuild();
        Directory.CreateDirectory(Path.Combine(app, "lib"));
        // Moving every WebView2 assembly into lib/ checks that the program still loads them, opens
        // its window and serves ping.
        foreach (string dll in Directory.GetFiles(app, "Microsoft.Web.WebView2.*.dll"))
        {
            File.Move(dll, Path.Combine(app, "lib", Path.GetFileName(dll)));
        }
        StartDesktop(app);
        WaitForWindow(Title);
        Assert.Equal(HttpStatusCode.OK, (await GetAsync(Url + "ping")).StatusCode);
    }
}
