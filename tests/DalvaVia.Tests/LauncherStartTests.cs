using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using DalvaVia.Services;
using DalvaVia.ViewModels;
using DalvaVia.Views;
using Xunit;

namespace DalvaVia.Tests;

public class LauncherStartTests
{
    [AvaloniaFact]
    public void MainWindow_opens_with_the_title_and_versions()
    {
        var window = new MainWindow();
        window.Show();

        var vm = Assert.IsType<MainViewModel>(window.DataContext);
        Assert.True(window.IsVisible);
        Assert.Equal("Launcher v1.0.0", vm.LauncherVersionText);
        Assert.Equal("Game v0.1.0", vm.GameVersionText);
        window.Close();
    }

    [AvaloniaFact]
    public void DiagnosticsWindow_opens_and_shows_the_system_panel()
    {
        var config = LauncherConfig.Load();
        var service = new DiagnosticsService(config.AuthServerUrl, config.GameServerAddress,
            config.GameServerPort, GameLauncherService.GetDefaultGameClientDir(), "");
        var window = new DiagnosticsWindow(service, "", config.LauncherVersion);
        window.Show();

        var vm = Assert.IsType<DiagnosticsViewModel>(window.DataContext);
        Assert.EndsWith(" GB", vm.RamInfoText);
        Assert.NotEmpty(vm.GpuInfoText);
        Assert.Contains("GB free of", vm.DiskInfoText);
        Assert.StartsWith(".NET ", vm.RuntimeInfoText);
        Assert.NotEmpty(vm.OsInfoText);
        window.Close();
    }

    [Fact]
    public async Task Server_status_reads_offline_with_the_check_detail_when_nothing_listens()
    {
        var vm = new MainViewModel(new LauncherConfig { AuthServerUrl = "http://localhost:" + Stubs.FreePort() });
        await vm.StartupChecks;

        Assert.StartsWith("Server offline — ", vm.ServerStatusText);
        Assert.Contains("refused", vm.ServerStatusText, StringComparison.OrdinalIgnoreCase);
    }

    [AvaloniaFact]
    public async Task Copy_report_without_a_clipboard_says_so()
    {
        var service = new DiagnosticsService("http://localhost:1", "localhost", 7777, ".", "");
        var vm = new DiagnosticsViewModel(service, null, null, null, "1.0.0");

        await vm.CopyReportCommand.ExecuteAsync(null);

        Assert.Equal("Clipboard unavailable.", vm.SendStatusText);
    }

    [Fact]
    public void Download_errors_map_to_their_texts()
    {
        var ex = new Exception("x");
        string Reason(Exception e, int? status = null) => DownloadErrorFormatter.Format("Download", e, status);

        Assert.Equal("Download failed: Authentication expired. Please log out and back in. See Diagnostics for details.", Reason(ex, 401));
        Assert.Contains("Access denied by server.", Reason(ex, 403));
        Assert.Contains("File missing on server.", Reason(ex, 404));
        Assert.Contains("Too many requests.", Reason(ex, 429));
        Assert.Contains("Server error.", Reason(ex, 503));
        Assert.Contains("Download stalled (no data for 60 s).", Reason(new IOException("Download stalled")));
        Assert.Contains("Out of disk space.", Reason(new IOException("full", unchecked((int)0x80070070))));
        Assert.Contains("Disk or network error: locked", Reason(new IOException("locked")));
        Assert.Contains("Network error: no route", Reason(new HttpRequestException("no route")));
        Assert.Contains("Request timed out.", Reason(new TaskCanceledException()));
    }
}
