using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace RiseTemp.Diagnostics;

/// <summary>
/// The .txt report the user sends in: exception + app.log + every log in the data directory.
/// </summary>
public sealed class CrashReport
{
    /// <summary>
    /// Save keeps only this many of the newest crash-*.txt files and deletes the older ones after
    /// each write.
    /// </summary>
    private const int KeepCrashes = 10;

    /// <summary>Exception; null for a report loaded from a previous run.</summary>
    public Exception? Exception { get; }
    public string Text { get; }
    private CrashReport(Exception? ex, string text) { Exception = ex; Text = text; }

    /// <summary>Builds the report: version/date/OS/runtime header, exception, the tail of app.log and of every *.log in the data
    /// directory, sanitized by AppLog.Sanitize.</summary>
    public static CrashReport Build(Exception? ex = null)
    {
        StringBuilder b = new();
        b.AppendLine($"RiseTemp {AppInfo.Version}");
        b.AppendLine($"Data: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        b.AppendLine($"SO: {RuntimeInformation.OSDescription}");
        b.AppendLine($"Runtime: {RuntimeInformation.FrameworkDescription} ({RuntimeInformation.ProcessArchitecture})");
        // Each header probe has its own try, so one failing lookup never stops the report from
        // being built.
        try { b.AppendLine($"Instalado: {(AppInfo.RunningFromInstallDir ? "sim" : "não (rodando de outra pasta)")}"); }
        catch { }
        try { b.AppendLine($"Tempo de execução: {DateTime.Now - Process.GetCurrentProcess().StartTime:d\\.hh\\:mm\\:ss}"); } catch { }

        if (ex != null)
            b.AppendLine().AppendLine("=== Exceção ===").AppendLine(ex.ToString());

        b.AppendLine().AppendLine("=== app.log (últimas 200 linhas) ===");
        b.AppendLine(Tail(AppLog.FilePath, 200));
        // Also include every other log in the data directory.
        try
        {
            // Files are sorted by full path, so the sections come out in the same order in every
            // report.
            if (Directory.Exists(AppInfo.DataDir))
                foreach (var f in Directory.GetFiles(AppInfo.DataDir, "*.log").OrderBy(x => x))
                {
                    b.AppendLine().AppendLine($"=== {Path.GetFileName(f)} (últimas 80 linhas) ===");
                    b.AppendLine(Tail(f, 80));
                }
        }
        catch { }
        // Sanitize runs once over the whole text, so the header and the exception are covered too.
        return new CrashReport(ex, AppLog.Sanitize(b.ToString()));
    }

    /// <summary>
    /// The last N lines of the log, read with shared access so a file still being written can be read.
    /// </summary>
    private static string Tail(string path, int lines)
    {
        try
        {
            if (!File.Exists(path)) return "(arquivo não existe)";
            var buf = new Queue<string>();
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var sr = new StreamReader(fs, Encoding.UTF8);
            string? l;
            while ((l = sr.ReadLine()) != null) { buf.Enqueue(l); if (buf.Count > lines) buf.Dequeue(); }
            return string.Join(Environment.NewLine, buf);
        }
        catch (Exception ex) { return $"(não foi possível ler: {ex.GetType().Name})"; }
    }

    public static readonly string CrashDir = Path.Combine(AppLog.LocalDir, "crashes");

    /// <summary>
    /// Returns the saved path, or null if creating the folder or writing the file throws. Failures
    /// while deleting old reports are ignored one by one.
    /// </summary>
    public string Save()
    {
        try
        {
            Directory.CreateDirectory(CrashDir);
            // The name has second resolution, so two saves within one second write the same file.
            // The fixed-width stamp makes name order equal time order.
            string path = Path.Combine(CrashDir, $"crash-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
            File.WriteAllText(path, Text, Encoding.UTF8);
            // Descending name order puts the newest first, so Skip(KeepCrashes) leaves the 10
            // newest reports.
            foreach (var old in Directory.GetFiles(CrashDir, "crash-*.txt").OrderByDescending(x => x).Skip(KeepCrashes))
                try { File.Delete(old); } catch { }
            return path;
        }
        catch { return null!; }
    }

    private static readonly string MarkerPath = Path.Combine(CrashDir, "last-seen.txt");

    /// <summary>
    /// The newest saved crash report, but only if it was written after the last MarkSeen; otherwise null.
    /// </summary>
    public static CrashReport? PendingFromLastRun()
    {
        try
        {
            if (!Directory.Exists(CrashDir)) return null;
            string? f = Directory.GetFiles(CrashDir, "crash-*.txt").OrderByDescending(x => x).FirstOrDefault();
            if (f == null) return null;
            // A missing or unparsable marker leaves seen at 0, so any saved report counts as
            // pending.
            long seen = 0;
            try { if (File.Exists(MarkerPath)) long.TryParse(File.ReadAllText(MarkerPath).Trim(), out seen); } catch { }
            // Both sides are UTC ticks: the file's write time and the value MarkSeen stores.
            if (File.GetLastWriteTimeUtc(f).Ticks <= seen) return null;
            return new CrashReport(null, File.ReadAllText(f));
        }
        catch { return null; }
    }

    public static void MarkSeen()
    {
        // Stores the current time rather than the report's time, so every report written before
        // this call counts as seen.
        try { Directory.CreateDirectory(CrashDir); File.WriteAllText(MarkerPath, DateTime.UtcNow.Ticks.ToString()); } catch { }
    }
}
