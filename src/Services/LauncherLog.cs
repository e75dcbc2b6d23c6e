/*
 * Appends timestamped, level-tagged lines to a per-user log file and reads back its recent tail,
 * keeping one rotated generation. Init must run first, because it sets the paths that Write, Tail
 * and RotateIfNeeded check. Until Init succeeds, writes are skipped and Tail returns an empty
 * string. One lock serializes writes and tail reads within the process. Rotation is only checked
 * in Init, so the active file can grow past the limit during a single run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DalvaVia.Services;

/// <summary>
/// Lightweight file logger for the launcher. Writes to
/// %LOCALAPPDATA%\Gallelix\Launcher\logs\launcher.log and rotates at ~2 MB
/// (one rotated file kept as launcher.log.1). Always safe to call — never throws.
/// </summary>
public static class LauncherLog
{
    private static readonly object _lock = new();
    private static string? _logPath;
    private static string? _rotatedPath;

    /// <summary>
    /// Checked once at Init: a log of 2,097,152 bytes or more is rotated.
    /// </summary>
    private const long MaxBytes = 2 * 1024 * 1024; // 2 MB

    /// <summary>
    /// Empty before Init or after a failed Init.
    /// </summary>
    public static string LogPath => _logPath ?? "";

    public static string LogDirectory =>
        _logPath is null ? "" : Path.GetDirectoryName(_logPath) ?? "";

    /// <summary>Creates the log directory and rotates the existing log if it is too large.</summary>
    public static void Init()
    {
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Gallelix", "Launcher", "logs");
            Directory.CreateDirectory(dir);

            _logPath     = Path.Combine(dir, "launcher.log");
            _rotatedPath = Path.Combine(dir, "launcher.log.1");

            // Rotation runs before the first Info call, so the initialization line starts the
            // fresh file.
            RotateIfNeeded();
            Info($"Launcher log initialized (PID {Environment.ProcessId})");
        }
        catch
        {
            // Logging must never break the launcher.
            _logPath = null;
        }
    }

    public static void Info(string message) => Write("INFO", message, null);
    public static void Warn(string message) => Write("WARN", message, null);

    public static void Error(string message, Exception? ex = null) => Write("ERROR", message, ex);

    /// <summary>Return up to the last <paramref name="maxLines"/> lines of the active log file.</summary>
    public static string Tail(int maxLines = 200)
    {
        if (_logPath is null) return "";
        try
        {
            lock (_lock)
            {
                var lines = new List<string>();
                if (File.Exists(_logPath))
                    lines.AddRange(ReadLinesSafe(_logPath));
                // When the active file is short, the rotated file supplies the rest. For example,
                // with maxLines 200, 150 active lines and 500 rotated lines, needed is 50, so 450
                // rotated lines are skipped. The last 50 are placed before the active ones.
                if (lines.Count < maxLines && _rotatedPath is not null && File.Exists(_rotatedPath))
                {
                    var rotated = ReadLinesSafe(_rotatedPath);
                    var needed  = maxLines - lines.Count;
                    lines = rotated.Skip(Math.Max(0, rotated.Count - needed)).Concat(lines).ToList();
                }
                // Trims the result when the active file alone holds more than maxLines.
                if (lines.Count > maxLines)
                    lines = lines.Skip(lines.Count - maxLines).ToList();
                return string.Join("\n", lines);
            }
        }
        catch
        {
            return "";
        }
    }

    private static List<string> ReadLinesSafe(string path)
    {
        try
        {
            // FileShare.ReadWrite lets the read proceed while another handle has the file open for
            // writing.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var sr = new StreamReader(fs);
            var lines = new List<string>();
            string? line;
            while ((line = sr.ReadLine()) != null) lines.Add(line);
            return lines;
        }
        catch
        {
            return new List<string>();
        }
    }

    private static void Write(string level, string message, Exception? ex)
    {
        if (_logPath is null) return;
        try
        {
            lock (_lock)
            {
                // The file is reopened and closed on every entry, so nothing stays buffered
                // between calls. Timestamps are in UTC.
                using var sw = new StreamWriter(_logPath, append: true);
                sw.Write($"[{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff}] [{level}] ");
                sw.WriteLine(message);
                if (ex is not null)
                {
                    sw.WriteLine("  " + ex.GetType().Name + ": " + ex.Message);
                    if (!string.IsNullOrEmpty(ex.StackTrace))
                        sw.WriteLine(ex.StackTrace);
                }
                sw.Flush();
            }
        }
        catch
        {
            // Logging must never break the launcher.
        }
    }

    private static void RotateIfNeeded()
    {
        if (_logPath is null || _rotatedPath is null) return;
        try
        {
            var info = new FileInfo(_logPath);
            if (!info.Exists || info.Length < MaxBytes) return;
            // The old rotated file is deleted first, because File.Move throws when the destination
            // already exists.
            if (File.Exists(_rotatedPath)) File.Delete(_rotatedPath);
            File.Move(_logPath, _rotatedPath);
        }
        catch
        {
            // Rotation is best-effort.
        }
    }
}
