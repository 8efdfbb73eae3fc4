// Stand-in de LibreHardwareMonitorLib: só os tipos e membros que Sensors usa.
// Os valores vêm da máquina (Linux) em Computer.cs; não é a biblioteca original.
namespace LibreHardwareMonitor.Hardware;

public enum HardwareType { Cpu, GpuNvidia, GpuAmd, GpuIntel, Memory, Motherboard, SuperIO }

public enum SensorType { Temperature, Load, Fan }

public interface ISensor
{
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
    int Index { get; }
    IHardware Hardware { get; }
}

public interface IHardware
{
    string Name { get; }
    HardwareType HardwareType { get; }
    IHardware[] SubHardware { get; }
    ISensor[] Sensors { get; }
    void Update();
}

internal sealed class Sensor(IHardware hardware, string name, SensorType type, int index, Func<float?> read) : ISensor
{
    public string Name => name;
    public SensorType SensorType => type;
    public float? Value { get; private set; }
    public int Index => index;
    public IHardware Hardware => hardware;

    public void Update() => Value = read();
}

internal sealed class Hardware(string name, HardwareType type) : IHardware
{
    private readonly List<Sensor> _sensors = [];
    private readonly List<IHardware> _sub = [];

    public string Name => name;
    public HardwareType HardwareType => type;
    public IHardware[] SubHardware => _sub.ToArray();
    public ISensor[] Sensors => _sensors.ToArray();

    // Leitura feita uma vez por Update antes dos sensores (p. ex. o delta de /proc/stat).
    public Action? BeforeUpdate { get; init; }

    public void Add(string sensorName, SensorType sensorType, Func<float?> read) =>
        _sensors.Add(new Sensor(this, sensorName, sensorType, _sensors.Count(s => s.SensorType == sensorType), read));

    public void Add(IHardware sub) => _sub.Add(sub);

    public void Update()
    {
        BeforeUpdate?.Invoke();
        foreach (var s in _sensors) s.Update();
    }
}
