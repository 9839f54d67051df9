/*
 * Provides the two fixtures the update tests pair. UpdateServer serves a temporary folder over
 * HttpListener, either directly or as a proxy, and records requested paths in arrival order.
 * Updater prepares a folder holding a copy of the built exe, writes settings files in appSettings
 * form, runs the program under Mono and reads back its log.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security;
using Xunit;

namespace UpdateOnLine.Tests;

// The update source of the tests: serves the files of Root and records the paths asked for.
// With proxy credentials it answers as a proxy does: 407 until Proxy-Authorization carries them.
sealed class UpdateServer : IDisposable
{
    readonly HttpListener listener = new();
    /// <summary>
    /// Null means a plain server; otherwise the exact header value a request must carry.
    /// </summary>
    readonly string? proxyAuthorization;

    public string Root { get; } = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Filled by Serve under a lock on the list itself; requests answered with 407 are never added.
    /// </summary>
    public List<string> Requests { get; } = new();
    public int Port { get; } = FreePort();

    public UpdateServer(string? proxyUser = null, string? proxyPassword = null)
    {
        if (proxyUser != null)
        {
            // "Basic " plus Base64 of "user:password" in UTF-8, compared as a whole string with
            // the incoming header.
            proxyAuthorization = "Basic " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(proxyUser + ":" + proxyPassword));
            listener.Prefixes.Add($"http://+:{Port}/");
        }
        else
            listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        listener.Start();
        // The serving loop runs in the background for the server's lifetime; the constructor does
        // not wait for it.
        _ = Serve();
    }

    public string Url => $"http://127.0.0.1:{Port}/";

    static int FreePort()
    {
        // Port 0 lets the system pick a free loopback port, which is read and then released for
        // the listener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    async Task Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            // Once Dispose closes the listener, this wait throws and the loop ends.
            try { context = await listener.GetContextAsync(); }
            catch { return; }
            var response = context.Response;
            if (proxyAuthorization != null && context.Request.Headers["Proxy-Authorization"] != proxyAuthorization)
            {
                response.StatusCode = 407;
                response.AddHeader("Proxy-Authenticate", "Basic realm=\"proxy\"");
                response.Close();
                continue;
            }
            // AbsolutePath drops host and query, so direct and proxied requests record the same
            // "/name".
            string path = context.Request.Url!.AbsolutePath;
            lock (Requests) Requests.Add(path);
            // The leading slash is trimmed because Path.Combine would otherwise return the rooted
            // path alone, ignoring Root.
            string file = Path.Combine(Root, path.TrimStart('/'));
            if (File.Exists(file))
                response.Close(File.ReadAllBytes(file), false);
            else
            {
                response.StatusCode = 404;
                response.Close();
            }
        }
    }

    public void Dispose()
    {
        listener.Close();
        // The listener closes first, stopping Serve, before the served files are deleted.
        Directory.Delete(Root, true);
    }
}

// Runs the built UpdateOnLine.exe under Mono, as its users start it, in a folder of its own.
static class Updater
{
    // tests/bin/<Configuration>/net10.0/ -> src/bin/<Configuration>/net48/UpdateOnLine.exe
    public static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "src", "bin",
        new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net48", "UpdateOnLine.exe"));

    public static string Version => FileVersionInfo.GetVersionInfo(Exe).FileVersion!;

    public static string NewFolder()
    {
        // An extra "app" level under a fresh temp folder gives the parent a folder of its own, so
        // files escaping upward can be checked.
        string folder = Path.Combine(Directory.CreateTempSubdirectory().FullName, "app");
        Directory.CreateDirectory(folder);
        File.Copy(Exe, Path.Combine(folder, "UpdateOnLine.exe"));
        return folder;
    }

    // The form of both UpdateOnLine.config and the list file on the server.
    public static void WriteSettings(string file, params (string Key, string Value)[] settings) =>
        File.WriteAllText(file, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration>\n  <appSettings>\n"
            + string.Concat(settings.Select(s => $"    <add key=\"{SecurityElement.Escape(s.Key)}\" value=\"{SecurityElement.Escape(s.Value)}\" />\n"))
            + "  </appSettings>\n</configuration>\n");

    // Starts the program in folder and returns what it wrote to UpdateOnLine.log.
    public static string Run(string folder)
    {
        // Output is redirected and read to its end so the child never blocks on a full pipe before
        // WaitForExit.
        var start = new ProcessStartInfo("mono", "UpdateOnLine.exe") { WorkingDirectory = folder, RedirectStandardOutput = true };
        // MONO_IOMAP=all makes Mono match paths case-insensitively and accept backslashes as
        // separators.
        start.Environment["MONO_IOMAP"] = "all";
        using var process = Process.Start(start)!;
        process.StandardOutput.ReadToEnd();
        // Waits at most 60 seconds and fails the test otherwise.
        Assert.True(process.WaitForExit(60000), "UpdateOnLine.exe did not finish");
        string log = Path.Combine(folder, "UpdateOnLine.log");
        // No log file counts as an empty log, which tests read as a clean run.
        return File.Exists(log) ? File.ReadAllText(log) : "";
    }
}
