/*
 * Appends timestamped lines to a named file in the shared data folder, with one lock serializing
 * all writers. Before each append, a file above 512 KB (524288 bytes) is moved to ".old",
 * replacing the previous backup.
 */
using RiseTemp.Shared;

namespace RiseTemp;

internal static class Log
{
    private static readonly object Gate = new();

    public static void Write(string file, string line)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(AppInfo.DataDir);
                var path = Path.Combine(AppInfo.DataDir, file);
                var fi = new FileInfo(path);
                if (fi.Exists && fi.Length > 512 << 10) File.Move(path, path + ".old", overwrite: true);
                File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {line}{Environment.NewLine}");
            }
        }
        catch { /* log nunca derruba nada */ }
    }
}
