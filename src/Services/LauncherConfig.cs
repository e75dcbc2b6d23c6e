/*
 * Reads launcher settings from launcher-config.json beside the executable. A missing file, a parse
 * error or a JSON null all fall back to a default-built instance. Keys absent from the file keep
 * their property-initializer defaults.
 */
using System;
using System.IO;
using System.Text.Json;

namespace DalvaVia.Services;

/// <summary>Loads launcher-config.json from the launcher's directory.</summary>
public sealed class LauncherConfig
{
    public string AuthServerUrl    { get; init; } = "https://localhost:5001";
    public string GameServerAddress { get; init; } = "localhost";
    public int    GameServerPort   { get; init; } = 7777;
    public string GameClientPath   { get; init; } = "";
    public bool   AutoCheckUpdates  { get; init; } = true;
    public string GameVersion       { get; init; } = "0.1.0";
    public string LauncherVersion   { get; init; } = "1.0.0";

    /// <summary>
    /// Keys match case-insensitively, and comments and trailing commas are tolerated, so a
    /// hand-edited file still parses.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        ReadCommentHandling         = JsonCommentHandling.Skip,
        AllowTrailingCommas         = true,
    };

    public static LauncherConfig Load()
    {
        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher-config.json");
        if (!File.Exists(path))
        {
            // If LauncherLog.Init has not set a log path yet, these log calls are silently
            // dropped.
            LauncherLog.Warn("launcher-config.json not found at " + path + "; using built-in defaults.");
            return new LauncherConfig();
        }

        try
        {
            var json = File.ReadAllText(path);
            // A file containing only the literal null deserializes to null, hence the fallback.
            return JsonSerializer.Deserialize<LauncherConfig>(json, Options) ?? new LauncherConfig();
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Failed to parse launcher-config.json; using built-in defaults.", ex);
            return new LauncherConfig();
        }
    }
}
