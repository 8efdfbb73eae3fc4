using System.IO.Pipes;
using System.Text.Json;
using RiseTemp.Driver;
using RiseTemp.Shared;

// O driver e os sensores dividem o ambiente do processo e o nome do pipe: nada em paralelo.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RiseTemp.Tests;

public class DriverTests
{
    [Fact]
    public async Task DriverPublicaTelemetriaPeloPipeEAtendePausaERetomada()
    {
        new Thread(() => DriverService.Run(20, dryRun: true)) { IsBackground = true }.Start();

        // Um cliente que conecta e nunca lê não pode parar a telemetria dos outros.
        using var frozen = new NamedPipeClientStream(".", PipeProtocol.Name, PipeDirection.InOut, PipeOptions.Asynchronous);
        await frozen.ConnectAsync(10000);
        using var pipe = new NamedPipeClientStream(".", PipeProtocol.Name, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(10000);
        using var reader = new StreamReader(pipe);
        using var writer = new StreamWriter(pipe) { AutoFlush = true };

        var t = await Next(reader, _ => true);
        Assert.True(t.DryRun);
        Assert.False(t.Paused);
        Assert.InRange(t.CpuLoad!.Value, 0, 100);
        Assert.InRange(t.MemLoad!.Value, 0, 100);
        var reading = new Reading(t.CpuTemp ?? 0, t.GpuTemp ?? 0, t.CpuLoad ?? 0, t.MemLoad ?? 0, t.BoardTemp ?? 0, t.GpuLoad ?? 0);
        Assert.Equal(Convert.ToHexString(CoolerDevice.Packet(reading)), t.Packet);

        await writer.WriteLineAsync(PipeProtocol.Pause);
        var paused = await Next(reader, x => x.Paused);
        Assert.Null(paused.CpuLoad);

        await writer.WriteLineAsync(PipeProtocol.Resume);
        var resumed = await Next(reader, x => !x.Paused);
        Assert.NotNull(resumed.MemLoad);

        // O buffer do cliente parado enche em menos de 200 linhas; a telemetria tem de continuar.
        for (var i = 0; i < 400; i++) await Next(reader, _ => true);
    }

    // A próxima linha de telemetria que satisfaz `match`, em no máximo 50 linhas.
    private static async Task<Telemetry> Next(StreamReader reader, Func<Telemetry, bool> match)
    {
        for (var i = 0; i < 50; i++)
        {
            var line = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.NotNull(line);
            var t = JsonSerializer.Deserialize<Telemetry>(line)!;
            if (match(t)) return t;
        }
        throw new Xunit.Sdk.XunitException("a telemetria esperada não chegou");
    }

    [Fact]
    public void PacoteSegueAOrdemDaLeituraELimitaCadaValor()
    {
        var p = CoolerDevice.Packet(new Reading(55, 48, 300, -5, 35, 20));
        Assert.Equal(65, p.Length);
        Assert.Equal(new byte[] { 0, 55, 48, 255, 0, 35, 20, 0 }, p[..8]);
        Assert.All(p[7..], b => Assert.Equal(0, b));
    }

    [Fact]
    public void SemCoolerTryOpenDizOMotivo()
    {
        using var cooler = CoolerDevice.TryOpen(out var err);
        Assert.Null(cooler);
        Assert.NotEmpty(err);
    }
}
