// Stand-in de LibreHardwareMonitorLib: Computer lê a máquina Linux de verdade, sob a raiz
// LHM_STUB_ROOT (padrão "/"): /proc/cpuinfo, /proc/stat, /proc/meminfo e /sys/class/hwmon.
using System.Globalization;

namespace LibreHardwareMonitor.Hardware;

public sealed class Computer
{
    private static readonly string[] CpuChips = ["k10temp", "zenpower", "coretemp"];
    private static readonly Dictionary<string, HardwareType> GpuChips = new()
    {
        ["amdgpu"] = HardwareType.GpuAmd,
        ["nouveau"] = HardwareType.GpuNvidia,
        ["i915"] = HardwareType.GpuIntel,
        ["xe"] = HardwareType.GpuIntel,
    };

    private string _root = "/";

    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }

    public IList<IHardware> Hardware { get; } = new List<IHardware>();

    /// <summary>
    /// Each call appends another full set of hardware, so calling Open twice without Close
    /// duplicates entries, whereas LibreHardwareMonitor's Computer ignores a second Open. The
    /// Is…Enabled flags are read only here, whereas the library adds or removes hardware when they
    /// change after Open.
    /// </summary>
    public void Open()
    {
        _root = Environment.GetEnvironmentVariable("LHM_STUB_ROOT") is { Length: > 0 } r ? r : "/";
        var chips = Directory.Exists(P("sys/class/hwmon"))
            ? Directory.GetDirectories(P("sys/class/hwmon")).OrderBy(d => d, StringComparer.Ordinal)
                       .Select(d => (Dir: d, Name: ReadText(Path.Combine(d, "name")) ?? "")).ToList()
            : [];

        if (IsCpuEnabled)
        {
            var cpu = CpuHardware();
            foreach (var c in chips.Where(c => CpuChips.Contains(c.Name)))
                AddTemps(cpu, c.Dir, CpuLabel);
            Hardware.Add(cpu);
        }
        if (IsGpuEnabled)
            foreach (var c in chips.Where(c => GpuChips.ContainsKey(c.Name)))
            {
                var gpu = new Hardware(c.Name, GpuChips[c.Name]);
                AddTemps(gpu, c.Dir, label => label.Equals("edge", StringComparison.OrdinalIgnoreCase) ? "GPU Core" : label);
                var busy = Path.Combine(c.Dir, "device", "gpu_busy_percent");
                if (File.Exists(busy)) gpu.Add("GPU Core", SensorType.Load, () => ReadNumber(busy));
                AddFans(gpu, c.Dir);
                Hardware.Add(gpu);
            }
        if (IsMemoryEnabled)
            Hardware.Add(MemoryHardware());
        if (IsMotherboardEnabled)
        {
            var board = new Hardware(ReadText(P("sys/class/dmi/id/board_name")) ?? "Motherboard", HardwareType.Motherboard);
            foreach (var c in chips.Where(c => !CpuChips.Contains(c.Name) && !GpuChips.ContainsKey(c.Name)))
            {
                var chip = new Hardware(c.Name, HardwareType.SuperIO);
                AddTemps(chip, c.Dir, label => label);
                AddFans(chip, c.Dir);
                board.Add(chip);
            }
            Hardware.Add(board);
        }
    }

    public void Close() => Hardware.Clear();

    private string P(string relative) => Path.Combine(_root, relative);

    private static string CpuLabel(string label) => label switch
    {
        "Tctl" or "Tdie" => "Core (Tctl/Tdie)",
        "Package id 0" => "CPU Package",
        _ => label,
    };

    private Hardware CpuHardware()
    {
        var name = File.Exists(P("proc/cpuinfo"))
            ? File.ReadLines(P("proc/cpuinfo")).Where(l => l.StartsWith("model name", StringComparison.Ordinal))
                  .Select(l => l[(l.IndexOf(':') + 1)..].Trim()).FirstOrDefault()
            : null;

        // Carga total: delta de /proc/stat entre duas chamadas de Update.
        long lastIdle = 0, lastTotal = 0;
        float? load = null;
        var cpu = new Hardware(name ?? "CPU", HardwareType.Cpu)
        {
            BeforeUpdate = () =>
            {
                var line = ReadText(P("proc/stat"))?.Split('\n')[0];
                if (line is null || !line.StartsWith("cpu ", StringComparison.Ordinal)) { load = null; return; }
                var v = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(long.Parse).ToArray();
                long idle = v[3] + (v.Length > 4 ? v[4] : 0), total = v.Sum();
                load = total > lastTotal ? 100f * (total - lastTotal - (idle - lastIdle)) / (total - lastTotal) : null;
                (lastIdle, lastTotal) = (idle, total);
            },
        };
        cpu.Add("CPU Total", SensorType.Load, () => load);
        return cpu;
    }

    private Hardware MemoryHardware()
    {
        var mem = new Hardware("Generic Memory", HardwareType.Memory);
        mem.Add("Memory", SensorType.Load, () =>
        {
            var info = File.Exists(P("proc/meminfo"))
                ? File.ReadLines(P("proc/meminfo")).Select(l => l.Split(':', 2)).Where(p => p.Length == 2)
                      .ToDictionary(p => p[0], p => long.Parse(p[1].Trim().Split(' ')[0]))
                : [];
            return info.TryGetValue("MemTotal", out var total) && info.TryGetValue("MemAvailable", out var available) && total > 0
                ? 100f * (total - available) / total
                : null;
        });
        return mem;
    }

    // temp*_input em milésimos de grau; o nome vem do rótulo, senão "Temperature #N".
    private static void AddTemps(Hardware hw, string dir, Func<string, string> name)
    {
        foreach (var (input, n) in Inputs(dir, "temp"))
            hw.Add(name(ReadText(Path.Combine(dir, $"temp{n}_label")) ?? $"Temperature #{n}"), SensorType.Temperature,
                () => ReadNumber(input) / 1000f);
    }

    // fan*_input em RPM; o nome vem do rótulo, senão "Fan #N".
    private static void AddFans(Hardware hw, string dir)
    {
        foreach (var (input, n) in Inputs(dir, "fan"))
            hw.Add(ReadText(Path.Combine(dir, $"fan{n}_label")) ?? $"Fan #{n}", SensorType.Fan, () => ReadNumber(input));
    }

    private static IEnumerable<(string Input, int N)> Inputs(string dir, string kind) =>
        Directory.GetFiles(dir, kind + "*_input")
                 .Select(f => (Input: f, N: int.TryParse(Path.GetFileName(f)[kind.Length..^"_input".Length], out var n) ? n : -1))
                 .Where(x => x.N >= 0)
                 .OrderBy(x => x.N);

    private static string? ReadText(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() is { Length: > 0 } s ? s : null : null; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    private static float? ReadNumber(string path) =>
        float.TryParse(ReadText(path), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
}
