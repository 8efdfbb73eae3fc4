using LibreHardwareMonitor.Hardware;

namespace RiseTemp.Driver;

// Lecturas normalizadas. Valores nullable: cada placa expone distinto y no hay
// que adivinar.
internal sealed record Snapshot(int? CpuTemp, int? GpuTemp, int? CpuLoad, int? MemLoad, int? BoardTemp, int? GpuLoad)
{
    public Reading ToReading() => new(CpuTemp ?? 0, GpuTemp ?? 0, CpuLoad ?? 0, MemLoad ?? 0, BoardTemp ?? 0, GpuLoad ?? 0);

    private static string F(int? v, string u) => v is null ? "—" : $"{v}{u}";
    public override string ToString() =>
        $"CPU {F(CpuTemp, "°C")} {F(CpuLoad, "%")} | GPU {F(GpuTemp, "°C")} {F(GpuLoad, "%")} | RAM {F(MemLoad, "%")} | Placa {F(BoardTemp, "°C")}";
}

// Dueño de Computer con su ciclo de vida: Update() recorre el hardware y su
// subhardware, y Dump() vuelca los sensores para los diagnósticos.
internal sealed class Sensors : IDisposable
{
    private readonly Computer _computer;

    // Resumen de las fuentes elegidas (para el dump).
    public string Sources { get; private set; } = "";

    // Nombres legibles de los chips CPU/GPU (p. ej. "AMD Ryzen 7 9800X3D" / "NVIDIA GeForce
    // RTX 5070 Ti"). Sin formatear.
    public string CpuName { get; private set; } = "";
    public string GpuName { get; private set; } = "";

    // Ventiladores (nombre + RPM) de la última lectura.
    public List<(string Name, int Rpm)> Fans { get; private set; } = [];

    public Sensors()
    {
        // Solo habilitar lo que necesitamos (más rápido, menos rarezas).
        _computer = new Computer
        {
            IsCpuEnabled = true,
            IsGpuEnabled = true,
            IsMemoryEnabled = true,
            IsMotherboardEnabled = true,
        };
        _computer.Open();
    }

    /// <summary>
    /// Read only sees values from the last Update, and subhardware is walked explicitly.
    /// </summary>
    public void Update() { foreach (var h in _computer.Hardware) UpdateRecursive(h); }

    private static void UpdateRecursive(IHardware hw)
    {
        hw.Update();
        foreach (var sh in hw.SubHardware) UpdateRecursive(sh);
    }

    /// <summary>
    /// Flattens depth-first, with each parent before its subhardware.
    /// </summary>
    private static IEnumerable<IHardware> All(IEnumerable<IHardware> list) =>
        list.SelectMany(h => new[] { h }.Concat(All(h.SubHardware)));

    /// <summary>
    /// Sensors with a null or NaN value never get past here. That is why later code can dereference
    /// s.Value!.Value.
    /// </summary>
    private static IEnumerable<ISensor> Of(IHardware hw, SensorType t) =>
        hw.Sensors.Where(s => s.SensorType == t && s.Value is { } v && !float.IsNaN(v));

    // Elige el sensor por nombre preferido y, si no está, el de valor más alto.
    private static ISensor? Pick(IEnumerable<ISensor> sensors, params string[] preferred)
    {
        var list = sensors.ToList();
        foreach (var name in preferred)
        {
            // Preferred names are tried in the order given, and the first match wins even if
            // another sensor reads higher.
            var hit = list.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (hit is not null) return hit;
        }
        // An empty list returns null here, and that ends up as "—" in Sources.
        return list.OrderByDescending(x => x.Value).FirstOrDefault();
    }

    public Snapshot Read()
    {
        var all = All(_computer.Hardware).ToList();
        var src = new List<string>();

        IHardware? cpuHw = all.FirstOrDefault(h => h.HardwareType == HardwareType.Cpu);
        // A discrete Nvidia or AMD GPU takes precedence. Intel is only used when neither is
        // present.
        IHardware? gpuHw = all.FirstOrDefault(h => h.HardwareType is HardwareType.GpuNvidia or HardwareType.GpuAmd)
                           ?? all.FirstOrDefault(h => h.HardwareType == HardwareType.GpuIntel);
        // Memory with "Virtual" in its name is skipped first. Any memory is accepted as a
        // fallback.
        IHardware? memHw = all.FirstOrDefault(h => h.HardwareType == HardwareType.Memory && !h.Name.Contains("Virtual", StringComparison.OrdinalIgnoreCase))
                           ?? all.FirstOrDefault(h => h.HardwareType == HardwareType.Memory);
        IEnumerable<IHardware> boards = all.Where(h => h.HardwareType is HardwareType.Motherboard or HardwareType.SuperIO);

        // Zero or negative temperatures are treated as unreported.
        static IEnumerable<ISensor> Temps(IHardware h) =>
            Of(h, SensorType.Temperature).Where(s => s.Value > 0);

        int? cpuT = Log(cpuHw is null ? null : Pick(Temps(cpuHw), "Core (Tctl/Tdie)", "CPU Package", "Core (Tctl)", "Core Average"), "cpuT");
        int? cpuL = Log(cpuHw is null ? null : Pick(Of(cpuHw, SensorType.Load), "CPU Total"), "cpu%");
        int? gpuT = Log(gpuHw is null ? null : Pick(Temps(gpuHw), "GPU Core"), "gpuT");
        int? gpuL = Log(gpuHw is null ? null : Pick(Of(gpuHw, SensorType.Load), "GPU Core"), "gpu%");
        int? memL = Log(memHw is null ? null : Pick(Of(memHw, SensorType.Load), "Memory"), "mem%");   // Virtual Memory se descarta
        // Board temperatures come from every motherboard and SuperIO device. Readings of 125 or
        // more are dropped before picking.
        int? boardT = Log(Pick(boards.SelectMany(Temps)
                              .Where(s => s.Value < 125), "Motherboard", "System", "Temperature #1"), "placaT");

        // Sources is filled by the Log calls above, one "label=hardware/sensor" or "label=—" entry
        // each.
        Sources = string.Join("  ", src);
        CpuName = cpuHw?.Name ?? "";
        GpuName = gpuHw?.Name ?? "";

        // Ventiladores: fans de la placa + los controlados por la GPU.
        IEnumerable<(string, int)> fans = boards.SelectMany(b => Of(b, SensorType.Fan))
                                                .Where(s => s.Value > 0)
                                                .Select(s => (s.Name, (int)s.Value!.Value));
        // Board fans at 0 RPM are dropped, but GPU fans are kept even at 0 and prefixed with "GPU
        // ".
        if (gpuHw is not null)
            fans = fans.Concat(Of(gpuHw, SensorType.Fan).Select(s => ($"GPU {s.Name}", (int)s.Value!.Value)));
        // ToList fixes the values now, so later reads of Fans don't re-enumerate live sensors.
        Fans = fans.ToList();

        return new Snapshot(cpuT, gpuT, cpuL, memL, boardT, gpuL);

        int? Log(ISensor? s, string label)
        {
            if (s is null) { src.Add(label + "=—"); return null; }
            src.Add($"{label}={s.Hardware.Name}/{s.Name}");
            // The cast truncates toward zero, so 64.9 becomes 64.
            return (int)s.Value!.Value;
        }
    }

    // ¿Está el driver PawnIO registrado como servicio?
    public static bool PawnIOInstalled()
    {
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\PawnIO");
        return key is not null;
    }

    // Vuelca todo el hardware y sus sensores de temperatura, carga y ventiladores.
    public void Dump(TextWriter w)
    {
        foreach (var h in All(_computer.Hardware))
        {
            w.WriteLine($"[{h.HardwareType}] {h.Name}");
            foreach (var s in h.Sensors.OrderBy(s => s.SensorType).ThenBy(s => s.Index))
                if (s.SensorType is SensorType.Temperature or SensorType.Load or SensorType.Fan)
                    w.WriteLine($"    {s.SensorType,-12} {s.Name,-28} {s.Value?.ToString("0.0") ?? "—"}");
        }
    }

    /// <summary>
    /// Closes the Computer opened in the constructor.
    /// </summary>
    public void Dispose() => _computer.Close();
}
