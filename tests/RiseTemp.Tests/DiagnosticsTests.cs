using RiseTemp.Diagnostics;
using RiseTemp.Shared;
using RiseTemp.UI;

namespace RiseTemp.Tests;

// Os relatos de erro e os logs do app de bandeja (a pasta de relatos é uma só: testes em sequência).
public class DiagnosticsTests
{
    [Fact]
    public void RelatoTrazAExcecaoEOFimDoAppLogSemONomeDoUsuario()
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        AppLog.Info($"abrindo {Path.Combine(profile, "config.json")} para {Environment.UserName}");
        var ex = new InvalidOperationException("falha de teste 4711");

        var report = CrashReport.Build(ex);

        Assert.Same(ex, report.Exception);
        Assert.Contains("falha de teste 4711", report.Text);
        Assert.Contains("abrindo %USERPROFILE%", report.Text);
        Assert.Contains("para <usuario>", report.Text);
        Assert.DoesNotContain(Environment.UserName, report.Text, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void SaveGuardaOs10MaisNovos()
    {
        Directory.CreateDirectory(CrashReport.CrashDir);
        foreach (var f in Directory.GetFiles(CrashReport.CrashDir, "crash-*.txt")) File.Delete(f);
        var old = Enumerable.Range(0, 12).Select(i => Path.Combine(CrashReport.CrashDir, $"crash-20000101-0000{i:00}.txt")).ToList();
        foreach (var f in old) File.WriteAllText(f, "antigo");

        var path = CrashReport.Build().Save();

        var left = Directory.GetFiles(CrashReport.CrashDir, "crash-*.txt");
        Assert.Equal(10, left.Length);
        Assert.Contains(path, left);
        Assert.False(File.Exists(old[2]));
        Assert.True(File.Exists(old[3]));
    }

    [Fact]
    public void PendenteDaUltimaExecucaoSaiUmaVezSo()
    {
        CrashReport.MarkSeen();
        Assert.Null(CrashReport.PendingFromLastRun());
        Thread.Sleep(100);   // a hora do arquivo tem resolução grossa: o relato fica depois da marca

        var path = CrashReport.Build(new Exception("erro da execução anterior")).Save();
        var pending = CrashReport.PendingFromLastRun();
        Assert.NotNull(pending);
        Assert.Equal(File.ReadAllText(path), pending.Text);

        CrashReport.MarkSeen();
        Assert.Null(CrashReport.PendingFromLastRun());
    }

    [Fact]
    public void AppLogRodaParaApp1EApp2()
    {
        var first = Path.Combine(AppLog.LogDir, "app.1.log");
        var second = Path.Combine(AppLog.LogDir, "app.2.log");
        Directory.CreateDirectory(AppLog.LogDir);
        File.WriteAllText(AppLog.FilePath, new string('a', 1_048_576));
        AppLog.Info("primeira rotação");
        File.WriteAllText(AppLog.FilePath, new string('b', 1_048_576));
        AppLog.Info("segunda rotação");

        Assert.StartsWith("aaa", File.ReadAllText(second));
        Assert.StartsWith("bbb", File.ReadAllText(first));
        Assert.Contains("segunda rotação", File.ReadAllText(AppLog.FilePath));
        Assert.DoesNotContain("aaa", File.ReadAllText(AppLog.FilePath));
    }

    [Fact]
    public void HistoricoGuardaAsUltimas180Leituras()
    {
        var history = new TelemetryHistory();
        for (var i = 0; i <= TelemetryHistory.Capacity; i++) history.Add(new Telemetry { IntervalMs = i });
        Assert.Equal(TelemetryHistory.Capacity, history.Items.Count);
        Assert.Equal(1, history.Items[0].IntervalMs);
        Assert.Equal(TelemetryHistory.Capacity, history.Items[^1].IntervalMs);
    }
}
