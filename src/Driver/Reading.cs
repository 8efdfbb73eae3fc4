namespace RiseTemp.Driver;

/// <summary>Leitura dos sensores do processador, da placa de vídeo, da memória e da placa-mãe — temperaturas em °C, carga em %.</summary>
internal sealed record Reading(int CpuTemp, int GpuTemp, int CpuLoad, int MemLoad, int BoardTemp, int GpuLoad)
{
    /// <summary>
    /// Values print as stored, with temperatures in °C and loads in %.
    /// </summary>
    public override string ToString() => $"CPU {CpuTemp}°C {CpuLoad}% | GPU {GpuTemp}°C {GpuLoad}% | RAM {MemLoad}% | Placa {BoardTemp}°C";
}
