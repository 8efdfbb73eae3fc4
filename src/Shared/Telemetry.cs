/*
 * Mutable data holder for one sensor snapshot plus driver status, fan list and text fields. Sensor
 * values are nullable so a missing reading stays distinct from zero, and the string and list
 * members start empty rather than null.
 */
using System.Collections.Generic;

namespace RiseTemp.Shared;

public sealed class Telemetry
{
    public DateTime Time { get; set; }
    /// <summary>
    /// Null means no reading; HistoryChart leaves a gap in the series at such samples.
    /// </summary>
    public int? CpuTemp { get; set; }
    public int? GpuTemp { get; set; }
    public int? CpuLoad { get; set; }
    public int? MemLoad { get; set; }
    public int? BoardTemp { get; set; }
    public int? GpuLoad { get; set; }
    public bool PawnIO { get; set; }
    public bool CoolerConnected { get; set; }
    public bool Paused { get; set; }
    public bool DryRun { get; set; }
    public bool IsAdmin { get; set; }
    public int IntervalMs { get; set; }
    public string CpuName { get; set; } = "";
    public string GpuName { get; set; } = "";
    public List<FanInfo> Fans { get; set; } = new();
    public string Status { get; set; } = "";
    public string Packet { get; set; } = "";
    public string Sources { get; set; } = "";
    public string Version { get; set; } = "";
}

public sealed class FanInfo
{
    public int Rpm { get; set; }
    public string Name { get; set; } = "";
}
