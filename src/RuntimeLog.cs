/*
 * Writes log lines with a fixed header of time, event and level, followed by the caller's fields,
 * and drops any error from serialising or writing.
 */
using System.IO;
using System.Text.Json;

namespace BrineVel.App;

internal enum RuntimeLogEvent { MapCapture, MapSession }

internal enum RuntimeLogLevel { Info }

/// <summary>
/// Appends one JSON line a Write to %LOCALAPPDATA%\BrineVel\logs\runtime.log, e.g.
/// {"time":"…","event":"MapSession","level":"Info","stage":"minimap_start"}. A failed write is
/// dropped, never thrown into the caller.
/// </summary>
internal static class RuntimeLog
{
    /// <summary>
    /// Serialises the append across threads, so two writers never interleave within one line.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrineVel", "logs", "runtime.log");

    internal static void Write(RuntimeLogEvent logEvent, RuntimeLogLevel level, Dictionary<string, object?> fields)
    {
        try
        {
            var line = new Dictionary<string, object?>
                { ["time"] = DateTimeOffset.UtcNow, ["event"] = logEvent.ToString(), ["level"] = level.ToString() };
            // Caller fields go in last, so a field named "time", "event" or "level" replaces the
            // header value.
            foreach (var (name, value) in fields) line[name] = value;
            var json = JsonSerializer.Serialize(line) + Environment.NewLine;
            lock (Gate)
            {
                // The directory is recreated on every write, so the log carries on after the
                // folder is deleted.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, json);
            }
        }
        catch (Exception)
        {
        }
    }
}
