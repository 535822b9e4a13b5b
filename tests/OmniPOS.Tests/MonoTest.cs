using System.Diagnostics;
using System.Reflection;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace OmniPOS.Tests;

/// <summary>
/// Runs the built programs under Mono on the X display, copied into a temp folder with HOME inside
/// it, and ends every process whose command line names that folder.
/// </summary>
public abstract class MonoTest : IDisposable
{
    protected static readonly string Root = FindRoot(AppContext.BaseDirectory);
    private static readonly string Configuration = typeof(MonoTest).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "Configuration").Value!;

    protected readonly string Temp = Directory.CreateTempSubdirectory("omnipos-").FullName;
    protected string Home => Path.Combine(Temp, "home");

    private static string FindRoot(string dir) =>
        File.Exists(Path.Combine(dir, "OmniPOS.sln")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/'))!);

    protected static string BuildDir(string project) => Path.Combine(Root, project, "bin", Configuration, "net48");

    /// <summary>Copies the build folder of OmniPOS.exe into Temp/app.</summary>
    protected string CopyDesktopBuild()
    {
        string from = BuildDir("OmniPOS.Desktop"), to = Path.Combine(Temp, "app");
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        return to;
    }

    protected Process StartMono(string exe, string? workingDir = null, IDictionary<string, string>? env = null, params string[] args)
    {
        Directory.CreateDirectory(Home);
        var psi = new ProcessStartInfo("mono") { WorkingDirectory = workingDir ?? Path.GetDirectoryName(exe)! };
        psi.ArgumentList.Add(exe);
        foreach (string arg in args) psi.ArgumentList.Add(arg);
        foreach (string key in psi.Environment.Keys.Where(k => k.StartsWith("XDG_")).ToList()) psi.Environment.Remove(key);
        psi.Environment["HOME"] = Home;
        foreach (var pair in env ?? new Dictionary<string, string>()) psi.Environment[pair.Key] = pair.Value;
        return Process.Start(psi)!;
    }

    /// <summary>
    /// Retries until the server answers. A client of its own per call closes its connection first,
    /// so that the port is free again as soon as the program ends.
    /// </summary>
    protected static async Task<HttpResponseMessage> GetAsync(string url)
    {
        for (var watch = Stopwatch.StartNew(); ; await Task.Delay(250))
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            try
            {
                var response = await client.GetAsync(url);
                await response.Content.LoadIntoBufferAsync();
                return response;
            }
            catch (HttpRequestException) when (watch.Elapsed < TimeSpan.FromSeconds(30)) { }
        }
    }

    protected static string Xdotool(params string[] args)
    {
        var psi = new ProcessStartInfo("xdotool") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in args) psi.ArgumentList.Add(arg);
        using var p = Process.Start(psi)!;
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output.Trim();
    }

    /// <summary>
    /// Waits for a window whose name matches the pattern and returns its id once it is shown. Mono names the X window
    /// of each control after its text too.
    /// </summary>
    protected static string WaitForWindow(string pattern)
    {
        for (var watch = Stopwatch.StartNew(); watch.Elapsed < TimeSpan.FromSeconds(30); Thread.Sleep(250))
        {
            string ids = Xdotool("search", "--onlyvisible", "--name", pattern);
            if (ids.Length > 0) return ids.Split('\n')[0];
        }
        throw new TimeoutException("no window " + pattern);
    }

    /// <summary>Ends every process started from, or working on, this test's temp folder.</summary>
    protected void StopAll()
    {
        foreach (string dir in Directory.GetDirectories("/proc"))
        {
            try
            {
                if (!int.TryParse(Path.GetFileName(dir), out int pid) || pid == Environment.ProcessId) continue;
                if (!File.ReadAllText(Path.Combine(dir, "cmdline")).Contains(Temp)) continue;
                using var p = Process.GetProcessById(pid);
                p.Kill(true);
                p.WaitForExit(10000);
            }
            catch (Exception) { }
        }
    }

    public void Dispose()
    {
        StopAll();
        try { Directory.Delete(Temp, true); } catch (Exception) { }
    }
}
