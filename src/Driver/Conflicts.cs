/*
 * Reports whether another fan or display manager is running or installed, by checking three
 * sources in order: running processes, the state of the Windows service named tifSer, and the
 * registry uninstall entries. Each probe swallows its own exceptions, so a failing probe counts as
 * "nothing found" and never aborts the check. Check combines the three findings into one Level and
 * returns it with the raw evidence in a Result.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace RiseTemp.Driver;

/// <summary>Detecta o gestor original (TRCC / Rise Mode) ativo ou instalado no sistema.</summary>
internal static class Conflicts
{
    /// <summary>
    /// Runs the blocking WMI and registry work on the thread pool, so a UI caller can await it.
    /// </summary>
    public static Task<Result> CheckAsync() => Task.Run(Check);

    public static Result Check()
    {
        // 1. processos
        var running = new List<string>();
        foreach (var name in Installer.OriginalProcesses)
        {
            try
            {
                var procs = Process.GetProcessesByName(name);
                if (procs.Length > 0) running.Add(name);
                // Only the match count matters, so every Process handle is released right away.
                foreach (var p in procs) p.Dispose();
            }
            catch { }
        }

        // 2. serviço
        string? svc = null;
        try
        {
            using var s = new System.Management.ManagementObjectSearcher("SELECT State, StartMode FROM Win32_Service WHERE Name='tifSer'");
            // If several rows matched, the last one wins; the text reads like "Stopped (Auto)".
            foreach (System.Management.ManagementObject m in s.Get())
                using (m) svc = $"{m["State"]} ({m["StartMode"]})";
        }
        catch { }

        // 3. desinstalador
        string? uninst = FindUninstallEntry();

        // A service set to start automatically counts as running even when stopped, so "Stopped
        // (Auto)" gives true.
        bool svcRunning = svc is not null && (svc.StartsWith("Running", StringComparison.OrdinalIgnoreCase) || svc.Contains("(Auto", StringComparison.OrdinalIgnoreCase));

        // Running outranks installed: a live process or service gives Running, any uninstall entry
        // or known service gives InstalledInactive, otherwise None.
        var level = running.Count > 0 || svcRunning ? Level.Running
                  : uninst is not null || svc is not null ? Level.InstalledInactive
                  : Level.None;
        return new(level, running.ToArray(), svc, uninst);
    }

    static string? FindUninstallEntry()
    {
        // Searches 64-bit machine keys, then 32-bit machine keys, then the current user; the first
        // matching display name is returned.
        foreach (var (hive, view) in new[] { (RegistryHive.LocalMachine, RegistryView.Registry64), (RegistryHive.LocalMachine, RegistryView.Registry32), (RegistryHive.CurrentUser, RegistryView.Default) })
        {
            try
            {
                using var b = RegistryKey.OpenBaseKey(hive, view);
                using var k = b.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                if (k is null) continue;
                foreach (var sub in k.GetSubKeyNames())
                {
                    using var e = k.OpenSubKey(sub);
                    var name = e?.GetValue("DisplayName") as string;
                    // Case-insensitive match that skips entries also containing the exclusion
                    // text, so the program's own entry is not reported.
                    if (name is not null && name.Contains("Rise Mode", StringComparison.OrdinalIgnoreCase) && !name.Contains("RiseTemp", StringComparison.OrdinalIgnoreCase))
                        return name;
                }
            }
            catch { }
        }
        return null;
    }

    public enum Level { None, InstalledInactive, Running }
    public sealed record Result(Level Level, string[] RunningProcesses, string? ServiceState, string? InstalledName);
}
