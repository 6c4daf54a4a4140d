/*
 * Appends timestamped lines to two log files in the directory given to InitializePaths, one for
 * primary and one for secondary messages. At startup each file is cut to its last 500 lines if it
 * exceeds 5 MiB.
 */
namespace Monitoring;

internal static class Logger
{
    private static readonly object _lock = new();
    private static string? _mon;
    private static string? _web;

    public static void InitializePaths(string dir)
    {
        _mon = Path.Combine(dir, "monitor.log");
        _web = Path.Combine(dir, "weblog.log");
        RotateIfNeeded(_mon);
        RotateIfNeeded(_web);
    }

    private static void RotateIfNeeded(string path)
    {
        try
        {
            if (File.Exists(path) && new FileInfo(path).Length > 5_242_880)
            {
                var lines = File.ReadAllLines(path);
                File.WriteAllLines(path, lines.Skip(lines.Length - Math.Min(500, lines.Length)));
            }
        }
        catch { }
    }

    private static void Write(string? path, string msg)
    {
        // Messages logged before InitializePaths runs are dropped.
        if (path == null) return;
        lock (_lock) { try { File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}\n"); } catch { } }
    }

    public static void LogPrimary(string msg) => Write(_mon, msg);
    public static void LogSecondary(string msg) => Write(_web, msg);
}
