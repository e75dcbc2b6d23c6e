using System;
using Microsoft.Win32;

namespace DalvaVia.Services;

/// <summary>
/// RAM and display adapter facts for the Diagnostics view, read through .NET's own APIs.
/// </summary>
public static class SystemHardwareProbe
{
    /// <summary>The minimum that DiagnosticsWindow states: "Less than 8 GB".</summary>
    private const long MinimumRamBytes = 8L * 1024 * 1024 * 1024;

    /// <summary>The display adapter device class in the Windows registry.</summary>
    private const string DisplayClassKey =
        @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\0000";

    private const string UnknownGpu = "Unknown (not reported by the OS)";

    // Adapters that share system memory or only draw the desktop; the game asks for more.
    private static readonly string[] LowSpecAdapters =
        { "Basic Display", "Basic Render", "Intel(R) HD", "Intel(R) UHD", "Iris", "llvmpipe" };

    // The GC reports the memory this process may use, which is the machine's physical memory
    // unless a container limit is lower.
    private static long TotalRamBytes => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

    public static string GetTotalRamText() => $"{TotalRamBytes / (1024.0 * 1024 * 1024):F1} GB";

    public static bool IsRamBelowMinimum() => TotalRamBytes < MinimumRamBytes;

    public static string GetPrimaryGpuName()
    {
        if (!OperatingSystem.IsWindows()) return UnknownGpu;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(DisplayClassKey);
            return key?.GetValue("DriverDesc") as string ?? UnknownGpu;
        }
        catch (Exception ex)
        {
            LauncherLog.Warn("Could not read the display adapter: " + ex.Message);
            return UnknownGpu;
        }
    }

    public static bool SuggestLowSpecMode()
    {
        var gpu = GetPrimaryGpuName();
        return IsRamBelowMinimum()
            || Array.Exists(LowSpecAdapters, a => gpu.Contains(a, StringComparison.OrdinalIgnoreCase));
    }
}
