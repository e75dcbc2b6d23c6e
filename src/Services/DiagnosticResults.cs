namespace DalvaVia.Services;

/// <summary>One row of the Diagnostics connectivity list.</summary>
public record DiagnosticCheckResult(string Name, bool Ok, string Detail);

/// <summary>The System panel of the Diagnostics view, in the order DiagnosticsService builds it.</summary>
public record SystemInfo(
    string DiskInfo,
    bool   DiskLow,
    string RuntimeInfo,
    string OsInfo,
    string RamInfo,
    string GpuInfo,
    bool   RamLow,
    bool   SuggestLowSpec);
