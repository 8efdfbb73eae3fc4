using System.ComponentModel;
using System.Diagnostics;

namespace RiseTemp.Driver;

/// <summary>
/// Instala o driver como tarefa agendada (SYSTEM, no início do Windows) e desativa o software
/// original da Rise Mode, que disputa o display. Roda elevado (--install / --uninstall).
/// </summary>
internal static class Installer
{
    private const string LogFile = "install.log";
    private const string OriginalService = "tifSer";

    /// <summary>Processos do software original (TRCC).</summary>
    public static readonly string[] OriginalProcesses = { "TRCC" };

    public static int Install()
    {
        Log.Write(LogFile, $"Instalação do RiseTemp {AppInfo.Version} a partir de {AppInfo.ExePath}");
        // Stopping the running task first releases the installed executable, so the copy below can
        // overwrite it.
        Run("schtasks", $"/End /TN \"{AppInfo.TaskName}\"");   // a tarefa pode não existir ainda: não é erro

        // When already running from InstallDir, source and target would be the same files, so the
        // copy is skipped.
        if (!AppInfo.RunningFromInstallDir)
        {
            try
            {
                var source = Path.GetDirectoryName(Path.GetFullPath(AppInfo.ExePath))!;
                foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                {
                    // Relative paths keep the source's subfolder layout under InstallDir.
                    var target = Path.Combine(AppInfo.InstallDir, Path.GetRelativePath(source, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(file, target, overwrite: true);
                }
                Log.Write(LogFile, $"Arquivos copiados para {AppInfo.InstallDir}");
            }
            catch (Exception ex)
            {
                Log.Write(LogFile, "Falha ao copiar os arquivos: " + ex.Message);
                return 1;
            }
        }

        // Software original: encerra os processos e desativa o serviço, se existir.
        foreach (var name in OriginalProcesses)
            foreach (var p in Process.GetProcessesByName(name))
                using (p)
                {
                    try { p.Kill(); Log.Write(LogFile, $"Processo {name} encerrado"); }
                    catch (Exception ex) { Log.Write(LogFile, $"Não foi possível encerrar {name}: {ex.Message}"); }
                }
        // sc query returns 0 only when the service exists. Otherwise the stop and disable steps
        // are skipped.
        if (Run("sc", $"query {OriginalService}") == 0)
        {
            Run("sc", $"stop {OriginalService}");   // já parado não é erro
            // A failed disable aborts the install before the task is created and returns that exit
            // code.
            var code = Run("sc", $"config {OriginalService} start= disabled");
            if (code != 0) return code;
        }

        // The escaped inner quotes keep a path with spaces intact. /F replaces an existing task,
        // so installing again works.
        var create = Run("schtasks", $"/Create /TN \"{AppInfo.TaskName}\" /TR \"\\\"{AppInfo.InstalledExe}\\\" --service\" /SC ONSTART /RU SYSTEM /RL HIGHEST /F");
        if (create != 0) return create;
        // Starts the task now, so the driver runs without a reboot.
        var start = Run("schtasks", $"/Run /TN \"{AppInfo.TaskName}\"");
        if (start != 0) return start;

        Log.Write(LogFile, "Instalação concluída");
        return 0;
    }

    public static int Uninstall(bool restoreOriginal)
    {
        Log.Write(LogFile, "Desinstalação do RiseTemp" + (restoreOriginal ? " (reativando o software original)" : ""));
        Run("schtasks", $"/End /TN \"{AppInfo.TaskName}\"");
        // If the task cannot be deleted, its exit code is returned and the service is left
        // untouched.
        var code = Run("schtasks", $"/Delete /TN \"{AppInfo.TaskName}\" /F");
        if (code != 0) return code;

        if (restoreOriginal && Run("sc", $"query {OriginalService}") == 0)
        {
            code = Run("sc", $"config {OriginalService} start= auto");
            if (code != 0) return code;
            Run("sc", $"start {OriginalService}");
        }
        Log.Write(LogFile, "Desinstalação concluída");
        return 0;
    }

    /// <summary>Roda o próprio executável com `args` pela janela de permissão (UAC). Null se o usuário cancelou.</summary>
    public static async Task<int?> RunElevatedAsync(string args)
    {
        try
        {
            // The runas verb needs UseShellExecute; this is what brings up the UAC prompt.
            using var p = Process.Start(new ProcessStartInfo(AppInfo.ExePath, args) { UseShellExecute = true, Verb = "runas" });
            if (p == null) return null;
            await p.WaitForExitAsync();
            return p.ExitCode;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)   // ERROR_CANCELLED
        {
            return null;
        }
    }

    public static string LastLogLines(int n)
    {
        // Returns "" when the log is missing or unreadable.
        try { return string.Join(Environment.NewLine, File.ReadLines(Path.Combine(AppInfo.DataDir, LogFile)).TakeLast(n)); }
        catch { return ""; }
    }

    // Roda um comando do sistema sem janela e registra o código e a saída.
    private static int Run(string exe, string args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            })!;
            // The logged output is stdout followed by stderr.
            var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            Log.Write(LogFile, $"{exe} {args} -> {p.ExitCode} {output.Trim()}");
            return p.ExitCode;
        }
        catch (Exception ex)
        {
            Log.Write(LogFile, $"{exe} {args} -> {ex.Message}");
            // -1 marks a command that could not be started. Callers treat it like any non-zero
            // exit code.
            return -1;
        }
    }
}
