using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace DalvaVia.Services;

/// <summary>
/// Read-only diagnostics that surface their findings in the Diagnostics view.
/// All checks are best-effort and never throw — they always return a result row
/// (success or failure with a human-readable cause).
/// </summary>
public class DiagnosticsService
{
    private readonly string _authBaseUrl;
    private readonly string _gameServerAddress;
    private readonly int    _gameServerPort;
    private readonly string _gameClientDir;
    private readonly string _downloadToken;

    public DiagnosticsService(string authBaseUrl, string gameServerAddress, int gameServerPort, string gameClientDir, string downloadToken)
    {
        _authBaseUrl       = authBaseUrl;
        _gameServerAddress = gameServerAddress;
        _gameServerPort    = gameServerPort;
        _gameClientDir     = gameClientDir;
        _downloadToken     = downloadToken;
    }

    /// <summary>Run the three connectivity checks concurrently (the HTTP checks time out after 5 seconds).</summary>
    public async Task<List<DiagnosticCheckResult>> RunConnectivityChecksAsync()
    {
        Task<DiagnosticCheckResult>[] tasks =
        {
            CheckAuthServerAsync(),
            CheckPatchEndpointAsync(),
            CheckGameServerUdpAsync(),
        };
        // Task.WhenAll keeps the array order, so rows always come back as auth, patch, game
        // server, whatever order the checks finish in. None of the checks throws, so a failure in
        // one never hides the others.
        return (await Task.WhenAll(tasks)).ToList();
    }

    /// <summary>GET on /status of the supplied auth base URL.</summary>
    public async Task<DiagnosticCheckResult> CheckAuthServerAsync()
    {
        string label = $"Auth server ({HostOf(_authBaseUrl)})";
        try
        {
            // A new client per check keeps the 5 s timeout and the bearer header scoped to one
            // request. HttpClient reports its own timeout as TaskCanceledException, which the
            // first catch turns into "Timeout (5 s)".
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            var sw = Stopwatch.StartNew();
            // TrimEnd stops a base URL ending in "/" from producing "//status". The same join is
            // used for /patch/manifest.
            using var resp = await http.GetAsync(_authBaseUrl.TrimEnd('/') + "/status");
            sw.Stop();

            // Only a 2xx status counts as reachable. Any other status is reported as its number,
            // e.g. "HTTP 503".
            if (resp.IsSuccessStatusCode)
                return new DiagnosticCheckResult(label, true,  $"{sw.ElapsedMilliseconds} ms");
            return new DiagnosticCheckResult(label, false, $"HTTP {(int)resp.StatusCode}");
        }
        catch (TaskCanceledException)                { return new DiagnosticCheckResult(label, false, "Timeout (5 s)"); }
        catch (HttpRequestException httpEx)           { return new DiagnosticCheckResult(label, false, httpEx.Message); }
        catch (Exception ex)                          { return new DiagnosticCheckResult(label, false, ex.Message); }
    }

    /// <summary>GET with ResponseHeadersRead on /patch/manifest.</summary>
    private async Task<DiagnosticCheckResult> CheckPatchEndpointAsync()
    {
        const string label = "Patch endpoint (/patch/manifest)";
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            // The header is added only when a token was supplied. Without it the endpoint may
            // answer 401, which is shown as a hint to log in rather than as an outage.
            if (!string.IsNullOrEmpty(_downloadToken))
                http.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", _downloadToken);

            var sw = Stopwatch.StartNew();
            // ResponseHeadersRead returns once headers arrive, so the timing covers reachability
            // and the manifest body is never downloaded.
            using var resp = await http.GetAsync(_authBaseUrl.TrimEnd('/') + "/patch/manifest", HttpCompletionOption.ResponseHeadersRead);
            sw.Stop();

            if (resp.IsSuccessStatusCode)
                return new DiagnosticCheckResult(label, true, $"{sw.ElapsedMilliseconds} ms");
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                return new DiagnosticCheckResult(label, false, "HTTP 401 — log in first to fully test");
            return new DiagnosticCheckResult(label, false, $"HTTP {(int)resp.StatusCode}");
        }
        catch (TaskCanceledException)   { return new DiagnosticCheckResult(label, false, "Timeout (5 s)"); }
        catch (HttpRequestException ex) { return new DiagnosticCheckResult(label, false, ex.Message); }
        catch (Exception ex)            { return new DiagnosticCheckResult(label, false, ex.Message); }
    }

    /// <summary>
    /// UDP can't "ping" a game server, so we attempt to send a 1-byte packet and
    /// only flag a failure if the host can't be resolved or the send throws.
    /// </summary>
    private async Task<DiagnosticCheckResult> CheckGameServerUdpAsync()
    {
        string label = $"Game server ({_gameServerAddress}:{_gameServerPort})";
        try
        {
            using var udp = new UdpClient();
            var sw = Stopwatch.StartNew();
            byte[] probe = { 0 };
            // UDP is connectionless, so a completed send proves only that the name resolved and
            // the OS accepted the datagram. An unreachable or silent server still reports success.
            await udp.SendAsync(probe, probe.Length, _gameServerAddress, _gameServerPort);
            sw.Stop();
            return new DiagnosticCheckResult(label, true,
                $"Packet sent ({sw.ElapsedMilliseconds} ms). Note: game server doesn't reply to ping; this only confirms the host resolves and outbound UDP is allowed.");
        }
        catch (SocketException sockEx)
        {
            // SocketErrorCode is shown alongside the message, so a failed lookup can be told apart
            // from a blocked send.
            return new DiagnosticCheckResult(label, false, $"{sockEx.SocketErrorCode}: {sockEx.Message}");
        }
        catch (Exception ex)
        {
            return new DiagnosticCheckResult(label, false, ex.Message);
        }
    }

    /// <summary>Snapshot of OS, .NET, and disk info — useful when reporting issues.</summary>
    public SystemInfo GetSystemInfo()
    {
        string diskLine;
        bool   lowDisk = false;
        try
        {
            // GetFullPath resolves a relative client dir against the working directory before the
            // root is taken. When no root can be found, the C: drive is queried instead.
            var driveRoot = Path.GetPathRoot(Path.GetFullPath(_gameClientDir)) ?? "C:\\";
            var drive = new DriveInfo(driveRoot);
            // Integer division to whole MB rounds down, so e.g. 5,368,709,119 bytes gives 5119 MB
            // and is flagged low, one MB short of 5 GB.
            long freeMb  = drive.AvailableFreeSpace / (1024 * 1024);
            long totalMb = drive.TotalSize          / (1024 * 1024);
            double gbFree  = freeMb  / 1024.0;
            double gbTotal = totalMb / 1024.0;
            diskLine     = $"{drive.Name} — {gbFree:F1} GB free of {gbTotal:F1} GB";
            // Less than 5 GB free is flagged as low disk space.
            lowDisk = freeMb < 5 * 1024;
        }
        catch (Exception ex)
        {
            // On failure lowDisk stays false, so an unreadable drive is never reported as low on
            // space.
            diskLine = "(unable to query disk: " + ex.Message + ")";
        }

        string dotnet     = $".NET {Environment.Version} ({RuntimeInformation.ProcessArchitecture})";
        string os         = RuntimeInformation.OSDescription;
        string ram        = SystemHardwareProbe.GetTotalRamText();
        string gpu        = SystemHardwareProbe.GetPrimaryGpuName();
        bool   lowRam     = SystemHardwareProbe.IsRamBelowMinimum();
        bool   suggestLow = SystemHardwareProbe.SuggestLowSpecMode();

        return new SystemInfo(diskLine, lowDisk, dotnet, os, ram, gpu, lowRam, suggestLow);
    }

    private static string HostOf(string url)
    {
        // A string that isn't an absolute URI is shown whole in the label instead of failing the
        // check.
        try { return new Uri(url).Host; }
        catch { return url; }
    }
}

/// <summary>
/// Maps raw <see cref="Exception"/> types into actionable, UI-friendly messages.
/// Detects HTTP statuses, IO failures, and disk-full conditions explicitly so
/// the player sees what to do next instead of a stack trace or HTTP code.
/// </summary>
public static class DownloadErrorFormatter
{
    /// <summary>Win32 ERROR_DISK_FULL.</summary>
    private const int ErrorDiskFull = 112;

    /// <summary>Compose a final user-facing message. Always returns a non-empty string.</summary>
    public static string Format(string operation, Exception ex, int? httpStatus = null)
    {
        // The result is never empty: even with an empty exception message the fixed prefix and
        // suffix remain.
        return operation + " failed: " + Reason(ex, httpStatus) + " See Diagnostics for details.";
    }

    private static string Reason(Exception ex, int? httpStatus)
    {
        // Map known HTTP statuses to friendly actions before the generic IOException branch.
        if (httpStatus is > 0 and var s)
        {
            var mapped = MapHttpStatus(s);
            if (mapped is not null) return mapped;
        }

        if (ex is IOException ioEx)
        {
            // This is matched on message text, so the wording "stalled" in the thrown IOException
            // must stay in step with this check.
            if (ioEx.Message.Contains("stalled", StringComparison.OrdinalIgnoreCase))
                return "Download stalled (no data for 60 s). Check your internet connection and click Retry.";

            // Masking the HResult down to 16 bits gives the underlying Win32 error code.
            if ((ioEx.HResult & 0xFFFF) == ErrorDiskFull)
                return "Out of disk space. Free up space on the install drive and try again.";

            return "Disk or network error: " + ioEx.Message;
        }

        // This comes after the IOException branch, so an IOException is never reported as a
        // network error here.
        if (ex is HttpRequestException httpReqEx)
            return "Network error: " + httpReqEx.Message;

        // Timeouts in HttpClient surface as TaskCanceledException, so this also covers user
        // cancellation with the same wording.
        if (ex is TaskCanceledException)
            return "Request timed out. Check your connection and try again.";

        return ex.Message;
    }

    /// <summary>Friendly messages for the HTTP codes seen against our auth/patch/download API.</summary>
    private static string? MapHttpStatus(int status) => status switch
    {
        401 => "Authentication expired. Please log out and back in.",
        403 => "Access denied by server. Please contact support.",
        404 => "File missing on server. Try Repair, or wait for the next patch.",
        429 => "Too many requests. Please try again in a minute.",
        >= 500 and < 600 => "Server error. Please try again in a few minutes.",
        _ => null,
    };
}
