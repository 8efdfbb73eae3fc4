/*
 * Writes timestamped, leveled entries to a per-user log under local application data and rotates
 * the file once it reaches the size limit. Each entry is built outside the lock; then, under one
 * shared lock, the folder is created, rotation is checked and the text is appended. Any failure is
 * swallowed. Sanitize masks profile, user and machine names in text.
 */
namespace RiseTemp.Diagnostics;

public static class AppLog
{
    public static readonly string LocalDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RiseTemp");
    public static readonly string LogDir = Path.Combine(LocalDir, "logs");
    public static readonly string FilePath = Path.Combine(LogDir, "app.log");

    private static readonly object Gate = new();
    private const long MaxBytes = 1_048_576; // 1 MiB; al superarlo rota a app.1.log y app.2.log

    public static void Info(string msg, Exception? ex = null) => Write("INFO", msg, ex);
    public static void Warn(string msg, Exception? ex = null) => Write("WARN", msg, ex);
    public static void Error(string msg, Exception? ex = null) => Write("ERROR", msg, ex);

    private static void Write(string level, string msg, Exception? ex)
    {
        try
        {
            var sb = new System.Text.StringBuilder();
            // Produces a first line such as "2024-01-05 09:03:07.042 [WARN] msg", with the
            // exception's text on the following lines.
            sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(" [").Append(level).Append("] ").Append(msg);
            if (ex is not null) sb.AppendLine().Append(ex);
            sb.AppendLine();
            lock (Gate)
            {
                Directory.CreateDirectory(LogDir);
                Rotate();
                File.AppendAllText(FilePath, sb.ToString(), System.Text.Encoding.UTF8);
            }
        }
        catch
        {
            // El log nunca debe romper la app ni al llamador.
        }
    }

    private static void Rotate()
    {
        var fi = new FileInfo(FilePath);
        // Size is checked before appending, so the file can exceed the limit by one entry before
        // it rotates.
        if (!fi.Exists || fi.Length < MaxBytes) return;
        var bak = Path.Combine(LogDir, "app.1.log");
        var previous = Path.Combine(LogDir, "app.2.log");
        // Oldest-first order matters: File.Move fails if its destination exists, so app.2.log is
        // freed before app.1.log moves into it.
        if (File.Exists(previous)) File.Delete(previous);
        if (File.Exists(bak)) File.Move(bak, previous);
        File.Move(FilePath, bak);
    }

    // Anonimiza rutas del usuario/máquina: nunca dejar en claro el usuario,
    // su carpeta de perfil ni el nombre del equipo.
    public static string Sanitize(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text!;
        try
        {
            // The profile path is replaced first because it usually contains the user name;
            // replacing the name first would stop the full path from matching.
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(profile))
                text = text.Replace(profile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(Environment.UserName))
                text = text.Replace(Environment.UserName, "<usuario>", StringComparison.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(Environment.MachineName))
                text = text.Replace(Environment.MachineName, "<pc>", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Sin ruta conocida: se devuelve tal cual.
        }
        return text;
    }
}
