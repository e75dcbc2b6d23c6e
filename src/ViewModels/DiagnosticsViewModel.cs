/*
 * Backs the diagnostics screen. It pulls a hardware and runtime snapshot from DiagnosticsService
 * when constructed and again after each test run. Connectivity checks fill ConnectivityResults.
 * BuildReportText then turns the current bound state into a plain-text report, which the copy and
 * send commands share. The report shows whatever the properties hold when it is built, so its
 * connectivity section stays empty until RunTestsAsync has finished a run.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Input.Platform;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalvaVia.Services;

namespace DalvaVia.ViewModels;

public partial class DiagnosticsViewModel : ObservableObject
{
    private static readonly IBrush GreenBrush = new SolidColorBrush(Color.Parse("#4ade80"));
    private static readonly IBrush RedBrush = new SolidColorBrush(Color.Parse("#ef4444"));
    private static readonly IBrush AmberBrush = new SolidColorBrush(Color.Parse("#d4a643"));
    /// <summary>
    /// These brushes are computed, not generated observable properties. The partial hooks below
    /// raise their change notifications.
    /// </summary>
    public IBrush DiskBrush => DiskLow ? RedBrush : GreenBrush;
    public IBrush RamBrush => RamLow ? RedBrush : GreenBrush;

    /// <summary>
    /// The hooks are generated for the [ObservableProperty] fields DiskLow and RamLow. Without
    /// them, bound indicators would keep their old colour after a refresh.
    /// </summary>
    partial void OnDiskLowChanged(bool value) => OnPropertyChanged(nameof(DiskBrush));
    partial void OnRamLowChanged(bool value) => OnPropertyChanged(nameof(RamBrush));

    private readonly DiagnosticsService _service;
    /// <summary>
    /// May be null. CopyReportAsync then sets a status message instead of copying.
    /// </summary>
    private readonly IClipboard? _clipboard;
    private readonly Action? _closeAction;
    private readonly string? _errorReportPath;
    private readonly string _launcherVersion;

    /// <summary>
    /// Guards RunTestsAsync against overlapping runs, and can be bound to show progress.
    /// </summary>
    [ObservableProperty] private bool _isRunning;
    [ObservableProperty] private string _diskInfoText = "";
    [ObservableProperty] private bool _diskLow;
    [ObservableProperty] private string _runtimeInfoText = "";
    [ObservableProperty] private string _osInfoText = "";
    [ObservableProperty] private string _ramInfoText = "";
    [ObservableProperty] private string _gpuInfoText = "";
    [ObservableProperty] private bool _ramLow;
    [ObservableProperty] private bool _suggestLowSpec;
    [ObservableProperty] private string _hardwareAdviceText = "";
    [ObservableProperty] private string _logPathText = "";
    [ObservableProperty] private string _errorReportPathText = "";
    [ObservableProperty] private bool _hasErrorReport;
    [ObservableProperty] private string _sendStatusText = "";

    /// <summary>
    /// Cleared at the start of each run and filled only after all checks return. If the service
    /// throws, the list stays empty.
    /// </summary>
    public ObservableCollection<DiagnosticCheckResult> ConnectivityResults { get; } = new();

    public DiagnosticsViewModel(
        DiagnosticsService service,
        IClipboard? clipboard,
        Action? closeAction,
        string? errorReportPath,
        string launcherVersion)
    {
        _service = service;
        _clipboard = clipboard;
        _closeAction = closeAction;
        _errorReportPath = errorReportPath;
        _launcherVersion = launcherVersion;

        LogPathText = LauncherLog.LogPath;
        ErrorReportPathText = errorReportPath!;
        // Checked once, here. If the file appears or disappears later, neither this flag nor the
        // report's Files section changes.
        HasErrorReport = !string.IsNullOrEmpty(errorReportPath) && File.Exists(errorReportPath);
        // Called here so the system fields are filled before the view first renders.
        RefreshSystemInfo();
    }

    public void RefreshSystemInfo()
    {
        var info = _service.GetSystemInfo();
        DiskInfoText = info.DiskInfo;
        DiskLow = info.DiskLow;
        RuntimeInfoText = info.RuntimeInfo;
        OsInfoText = info.OsInfo;
        RamInfoText = info.RamInfo;
        GpuInfoText = info.GpuInfo;
        RamLow = info.RamLow;
        SuggestLowSpec = info.SuggestLowSpec;
        // An empty string when no low-spec suggestion is made, so bound text shows nothing.
        HardwareAdviceText = info.SuggestLowSpec
            ? "This PC may struggle with default settings. Use Play (Low Spec) on the main screen."
            : "";
    }

    [RelayCommand]
    private async Task RunTestsAsync()
    {
        // A second invocation while a run is in progress returns at once and does nothing.
        if (IsRunning) return;

        IsRunning = true;
        SendStatusText = "";
        // Clearing before the await means the UI shows an empty list while the checks run.
        ConnectivityResults.Clear();

        try
        {
            var results = await _service.RunConnectivityChecksAsync();
            foreach (var r in results)
                ConnectivityResults.Add(r);

            // Refreshing after the checks brings the disk and RAM values up to date in the same
            // pass.
            RefreshSystemInfo();
            // For example, 4 results with 3 marked Ok are logged as "3/4 passed".
            LauncherLog.Info($"Diagnostics tests run — {results.Count(r => r.Ok)}/{results.Count} passed");
        }
        finally
        {
            // The finally block resets the flag even when the checks throw. The exception still
            // propagates to the caller.
            IsRunning = false;
        }
    }

    [RelayCommand]
    private async Task CopyReportAsync()
    {
        var report = BuildReportText();
        if (_clipboard != null)
        {
            await _clipboard.SetTextAsync(report);
            SendStatusText = "Report copied to clipboard.";
        }
        else
        {
            SendStatusText = "Clipboard unavailable.";
        }
    }

    [RelayCommand]
    private async Task SendReportAsync()
    {
        // This status is shown while the report is built and the upload is awaited. It is then
        // replaced by the outcome.
        SendStatusText = "Sending...";
        var report = BuildReportText();
        var ok = await CrashReportService.SendDiagnosticAsync(report);
        SendStatusText = ok ? "Report sent to server." : "Failed to send report — check connectivity above.";
    }

    [RelayCommand]
    private void OpenLogFolder()
    {
        try
        {
            var dir = LauncherLog.LogDirectory;
            // If the directory is missing, nothing happens and no message is shown.
            // UseShellExecute lets the OS open the folder with its default handler.
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                Process.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            LauncherLog.Warn("Could not open log folder: " + ex.Message);
        }
    }

    [RelayCommand]
    private void OpenErrorReport()
    {
        try
        {
            // Existence is checked again at click time, since the file may have been removed after
            // construction.
            if (!string.IsNullOrEmpty(_errorReportPath) && File.Exists(_errorReportPath))
                Process.Start(new ProcessStartInfo { FileName = _errorReportPath, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            LauncherLog.Warn("Could not open error report: " + ex.Message);
        }
    }

    [RelayCommand]
    private void Close() => _closeAction?.Invoke();

    private string BuildReportText()
    {
        var sb = new StringBuilder();
        sb.AppendLine("=== DalvaVia Diagnostics ===");
        // Timestamps use UTC with a fixed format, so reports from different machines compare
        // directly.
        sb.AppendLine($"Time (UTC): {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"Launcher version: {_launcherVersion}");
        sb.AppendLine();

        sb.AppendLine("--- Connectivity ---");
        // Also shown after a run whose checks threw, because the collection was cleared first.
        if (ConnectivityResults.Count == 0)
            sb.AppendLine("(not run yet)");
        else
        {
            foreach (var c in ConnectivityResults)
                sb.AppendLine($"  [{(c.Ok ? "OK" : "FAIL")}] {c.Name} — {c.Detail}");
        }

        sb.AppendLine();
        sb.AppendLine("--- System ---");
        sb.AppendLine($"Disk: {DiskInfoText}{(DiskLow ? " (LOW!)" : "")}");
        sb.AppendLine($"RAM: {RamInfoText}{(RamLow ? " (LOW!)" : "")}");
        sb.AppendLine($"GPU: {GpuInfoText}");
        sb.AppendLine($"Runtime: {RuntimeInfoText}");
        sb.AppendLine($"OS: {OsInfoText}");
        if (SuggestLowSpec)
            sb.AppendLine("Advice: Use Play (Low Spec) if the game is slow or fails to start.");

        sb.AppendLine();
        sb.AppendLine("--- Files ---");
        sb.AppendLine($"Log: {LogPathText}");
        if (HasErrorReport)
            sb.AppendLine($"Download error report: {_errorReportPath}");

        sb.AppendLine();
        sb.AppendLine("--- Recent Log ---");
        // The log tail goes last, so the structured sections stay at the top however long it is.
        sb.AppendLine(LauncherLog.Tail(100));

        return sb.ToString();
    }
}
