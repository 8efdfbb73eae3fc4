using System.Diagnostics;
using RiseTemp.Driver;

namespace RiseTemp.Tests;

public class InstallerTests
{
    [Fact]
    public void ConflictsAchaOProcessoDoSoftwareOriginal()
    {
        var dir = Directory.CreateTempSubdirectory("trcc-").FullName;
        var exe = Path.Combine(dir, Installer.OriginalProcesses[0]);
        // Copying sleep under the original process name makes it show up by that name, so this
        // test needs a Unix system with /bin/sleep.
        File.Copy("/bin/sleep", exe);
        using var p = Process.Start(exe, "30");
        try
        {
            var running = Conflicts.Check();
            Assert.Equal(Conflicts.Level.Running, running.Level);
            Assert.Equal(Installer.OriginalProcesses[0], Assert.Single(running.RunningProcesses));
        }
        finally
        {
            // Kill and reap the process before deleting its directory and before the last check,
            // which must find no process left.
            p.Kill();
            p.WaitForExit();
            Directory.Delete(dir, true);
        }
        Assert.Equal(Conflicts.Level.None, Conflicts.Check().Level);
    }

    [Fact]
    public void LastLogLinesDevolveOFimDoInstallLog()
    {
        // The unique mark stops lines from earlier runs in the shared install.log from matching.
        var mark = Guid.NewGuid().ToString("N");
        Log.Write("install.log", "passo 1 " + mark);
        Log.Write("install.log", "passo 2 " + mark);
        var lines = Installer.LastLogLines(2).Split(Environment.NewLine);
        Assert.Equal(2, lines.Length);
        Assert.EndsWith("passo 1 " + mark, lines[0]);
        Assert.EndsWith("passo 2 " + mark, lines[1]);
    }

    [Fact]
    public void LogPassaDe512KiBParaOld()
    {
        var path = Path.Combine(AppInfo.DataDir, "teste-rotacao.log");
        Directory.CreateDirectory(AppInfo.DataDir);
        // 512 << 10 is 524288 bytes, and one byte more must trigger rotation.
        File.WriteAllText(path, new string('x', (512 << 10) + 1));
        try
        {
            Log.Write("teste-rotacao.log", "depois da rotação");
            Assert.Equal((512 << 10) + 1, new FileInfo(path + ".old").Length);
            Assert.EndsWith("depois da rotação", File.ReadAllText(path).TrimEnd());
        }
        finally
        {
            File.Delete(path);
            File.Delete(path + ".old");
        }
    }
}
