using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;

namespace DalvaVia.Tests;

/// <summary>Finds and starts the stand-ins under stubs/ for the tests.</summary>
public static class Stubs
{
#if DEBUG
    private const string Configuration = "Debug";
#else
    private const string Configuration = "Release";
#endif

    /// <summary>A loopback port that nothing listens on right now.</summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>The build output of stubs/NAME, built by the test project's references.</summary>
    public static string OutputDir(string name)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
        return Path.Combine(dir.FullName, "stubs", name, "bin", Configuration, "net10.0");
    }
}

/// <summary>
/// The AuthServer stand-in on a free port, with the account tester:secret, launcher 1.1.0 and the
/// GameClient stand-in's folder as the game's files. The launcher-config.json beside the tests is
/// pointed at it, as CrashReportService reads that file.
/// </summary>
public sealed class AuthServerStub : IDisposable
{
    public string Url { get; } = "http://localhost:" + Stubs.FreePort();
    public string ReportFile { get; } = Path.Combine(Path.GetTempPath(), $"dalvavia-reports-{Guid.NewGuid():N}.txt");
    public string PatchDir { get; } = Stubs.OutputDir("GameClient");
    private Process _process = null!;

    public AuthServerStub() => Start();

    /// <summary>A restart forgets every token the stand-in handed out.</summary>
    public void Restart()
    {
        Dispose();
        _process.WaitForExit();
        Start();
    }

    private void Start()
    {
        var start = new ProcessStartInfo("dotnet");
        foreach (var arg in new[] { Path.Combine(Stubs.OutputDir("AuthServer"), "AuthServer.dll"),
                     "--urls", Url, "--account", "tester:secret", "--patch-dir", PatchDir,
                     "--launcher-version", "1.1.0", "--launcher-url", Url + "/download",
                     "--diagnostics-file", ReportFile, "--Logging:LogLevel:Default", "Warning" })
            start.ArgumentList.Add(arg);
        _process = Process.Start(start)!;

        using var http = new HttpClient();
        for (var waited = 0; ; waited += 200)
        {
            try { if (http.GetAsync(Url + "/status").Result.IsSuccessStatusCode) break; }
            catch (AggregateException) when (waited < 30_000) { }
            Task.Delay(200).Wait();
        }
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "launcher-config.json"),
            JsonSerializer.Serialize(new { AuthServerUrl = Url }));
    }

    public async Task<string> LoginTokenAsync()
    {
        using var http = new HttpClient();
        var resp = await http.PostAsJsonAsync(Url + "/auth/login", new { username = "tester", password = "secret" });
        return (await resp.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString()!;
    }

    public void Dispose() => _process.Kill(entireProcessTree: true);
}
