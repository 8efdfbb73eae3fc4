/*
 * Chooses a mode from the first argument, lowercased. The service and installer modes return exit
 * codes without any UI. The diagnostic modes attach to the parent console and print, and any other
 * first argument starts the WPF tray app. Later arguments are options such as --interval,
 * --dry-run and --restore-original, or test values.
 */
using System.Runtime.InteropServices;
using RiseTemp.Driver;

namespace RiseTemp;

internal static class Program
{
    [DllImport("kernel32.dll")] static extern bool AttachConsole(int processId);

    [STAThread]
    private static int Main(string[] args)
    {
        // Lowercasing every argument makes the flags case-insensitive, and numeric values are
        // unaffected.
        var a = args.Select(x => x.ToLowerInvariant()).ToArray();
        var mode = a.FirstOrDefault() ?? "";

        // These three modes return before any console is attached, so they print nothing to a
        // terminal.
        switch (mode)
        {
            case "--service":
                return DriverService.Run(Interval(a), dryRun: a.Contains("--dry-run"));
            case "--install":
                return Installer.Install();
            case "--uninstall":
                return Installer.Uninstall(restoreOriginal: a.Contains("--restore-original"));
        }

        switch (mode)
        {
            case "--sensors": case "--info": case "--once": case "--test": case "--run":
                // -1 attaches the process to its parent's console, so output reaches the terminal
                // that launched it. The result is ignored, so with no parent console the output is
                // lost.
                AttachConsole(-1);
                try { Console.OutputEncoding = System.Text.Encoding.UTF8; } catch { }
                Console.WriteLine();
                var code = Cli(mode, a);
                Console.WriteLine();
                return code;

            default:
                var app = new App();
                app.InitializeComponent();
                return app.Run();
        }
    }

    private static int Interval(string[] a)
    {
        var i = Array.IndexOf(a, "--interval");
        // The value after --interval counts only if it parses and is at least 100: "--interval
        // 250" gives 250, while "--interval 50", a missing value or a non-number gives 1000.
        return i >= 0 && i + 1 < a.Length && int.TryParse(a[i + 1], out var v) && v >= 100 ? v : 1000;
    }

    private static int Cli(string mode, string[] a)
    {
        switch (mode)
        {
            case "--info":
            {
                using var cooler = CoolerDevice.TryOpen(out var err);
                Console.WriteLine(cooler == null ? "Cooler não encontrado: " + err : cooler.Describe());
                // When no cooler opens, the visible HIDs are listed for diagnosis, and the exit
                // code is 1.
                if (cooler == null)
                {
                    Console.WriteLine("HIDs visíveis:");
                    foreach (var h in CoolerDevice.ListAll()) Console.WriteLine("  " + h);
                }
                Console.WriteLine($"PawnIO instalado: {Sensors.PawnIOInstalled()}");
                return cooler != null ? 0 : 1;
            }
            case "--sensors":
            {
                using var s = new Sensors();
                s.Update();
                s.Dump(Console.Out);
                return 0;
            }
            case "--once":
            {
                using var s = new Sensors();
                // Update runs before Read, so the snapshot holds current sensor values.
                s.Update();
                var snap = s.Read();
                Console.WriteLine($"Leitura: {snap}");
                Console.WriteLine("Fontes:  " + s.Sources);
                using var cooler = CoolerDevice.TryOpen(out var err);
                if (cooler == null)
                {
                    Console.WriteLine("Cooler não encontrado: " + err);
                    return 1;
                }
                var ok = cooler.Send(snap.ToReading());
                Console.WriteLine((ok ? "Enviado" : "FALHOU") + ": " + Convert.ToHexString(cooler.LastPacket));
                return ok ? 0 : 1;
            }
            case "--test":
            {
                var v = new int[6];
                // Six integers must follow the mode, in the usage order. Any missing or
                // non-numeric value returns 2 before the device is opened.
                for (var i = 0; i < 6; i++)
                    if (i + 1 >= a.Length || !int.TryParse(a[i + 1], out v[i]))
                    {
                        Console.WriteLine("Uso: --test cpuT gpuT cpu% ram% placaT gpu%");
                        return 2;
                    }
                using var cooler = CoolerDevice.TryOpen(out var err);
                if (cooler == null)
                {
                    Console.WriteLine("Cooler não encontrado: " + err);
                    return 1;
                }
                var r = new Reading(v[0], v[1], v[2], v[3], v[4], v[5]);
                var ok = cooler.Send(r);
                Console.WriteLine($"{(ok ? "Enviado" : "FALHOU")}: {r} -> {Convert.ToHexString(cooler.LastPacket)}");
                return ok ? 0 : 1;
            }
            default:   // --run: o motor em primeiro plano
                // Cli is reached only from the five listed modes, so this default covers --run. It
                // runs the service loop in the foreground and writes each line to the console.
                return DriverService.Run(Interval(a), dryRun: a.Contains("--dry-run"), write: Console.WriteLine);
        }
    }
}
