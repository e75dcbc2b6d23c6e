using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace DalvaVia.Services;

/// <summary>Sends the Diagnostics report to the auth server's /diagnostics endpoint.</summary>
public static class CrashReportService
{
    /// <summary>True when the server took the report; never throws.</summary>
    public static async Task<bool> SendDiagnosticAsync(string report)
    {
        var url = LauncherConfig.Load().AuthServerUrl.TrimEnd('/') + "/diagnostics";
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            using var resp = await http.PostAsync(url, new StringContent(report, Encoding.UTF8, "text/plain"));
            if (resp.IsSuccessStatusCode) return true;
            LauncherLog.Warn($"Diagnostics report refused by {url}: HTTP {(int)resp.StatusCode}");
            return false;
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Failed to send diagnostics report to " + url, ex);
            return false;
        }
    }
}
