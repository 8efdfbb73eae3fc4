using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using RiseTemp.Shared;

namespace RiseTemp.Driver;

/// <summary>
/// O driver: a cada intervalo lê os sensores, envia a leitura ao cooler e publica a telemetria
/// (uma linha JSON) para cada cliente do pipe. "pause" pelo pipe libera sensores e cooler.
/// </summary>
internal static class DriverService
{
    private const string LogFile = "driver.log";
    private static readonly TimeSpan RetryOpen = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan WriteTimeout = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Shared by the accept loop, each Listen task and Publish on the main loop. Every access locks
    /// the list itself.
    /// </summary>
    private static readonly List<NamedPipeServerStream> Clients = new();
    /// <summary>
    /// Written by Listen tasks on other threads and read once per tick by the main loop.
    /// </summary>
    private static volatile bool _paused;

    public static int Run(int intervalMs, bool dryRun = false, Action<string>? write = null)
    {
        Log.Write(LogFile, $"Driver {AppInfo.Version} iniciado (intervalo {intervalMs} ms{(dryRun ? ", simulação" : "")}).");
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Log.Write(LogFile, "Driver encerrado.");
        // Clients are accepted in the background, so the sensor loop starts without waiting for
        // one.
        Task.Run(AcceptLoop);

        var isAdmin = OperatingSystem.IsWindows() && new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        bool pawnIO;
        try { pawnIO = Sensors.PawnIOInstalled(); }
        catch { pawnIO = false; }

        Sensors? sensors = null;
        CoolerDevice? cooler = null;
        // MinValue makes the first non-paused tick try to open the cooler at once.
        var nextOpen = DateTime.MinValue;
        string err = "", loggedErr = "";

        while (true)
        {
            var t = new Telemetry
            {
                Time = DateTime.Now, PawnIO = pawnIO, Paused = _paused, DryRun = dryRun, IsAdmin = isAdmin,
                IntervalMs = intervalMs, Version = AppInfo.Version,
            };
            Snapshot? snap = null;
            try
            {
                // Disposing and nulling both handles every paused tick is harmless, since after
                // the first tick they are null. Resetting nextOpen lets a resume reopen the cooler
                // immediately.
                if (t.Paused)
                {
                    if (sensors != null || cooler != null) Log.Write(LogFile, "Pausado: sensores e cooler liberados.");
                    sensors?.Dispose();
                    cooler?.Dispose();
                    sensors = null;
                    cooler = null;
                    nextOpen = DateTime.MinValue;
                    t.Status = "Pausado: sensores e cooler liberados para outro programa.";
                }
                else
                {
                    sensors ??= new Sensors();
                    sensors.Update();
                    snap = sensors.Read();
                    (t.CpuTemp, t.GpuTemp, t.CpuLoad, t.MemLoad, t.BoardTemp, t.GpuLoad) =
                        (snap.CpuTemp, snap.GpuTemp, snap.CpuLoad, snap.MemLoad, snap.BoardTemp, snap.GpuLoad);
                    t.CpuName = sensors.CpuName;
                    t.GpuName = sensors.GpuName;
                    t.Sources = sensors.Sources;
                    t.Fans = sensors.Fans.Select(f => new FanInfo { Name = f.Name, Rpm = f.Rpm }).ToList();

                    if (dryRun)
                    {
                        t.Packet = Convert.ToHexString(CoolerDevice.Packet(snap.ToReading()));
                        t.Status = "Simulação: nada é enviado ao cooler.";
                    }
                    else
                    {
                        // While the cooler is missing, opening is tried at most once per RetryOpen
                        // (5 s), not on every tick.
                        if (cooler == null && DateTime.UtcNow >= nextOpen)
                        {
                            cooler = CoolerDevice.TryOpen(out err);
                            nextOpen = DateTime.UtcNow + RetryOpen;
                            if (cooler != null) Log.Write(LogFile, "Cooler conectado: " + cooler.Describe());
                            else if (err != loggedErr) Log.Write(LogFile, "Cooler não encontrado: " + err);
                            // Remembering the last error means the same "not found" message is
                            // logged once until it changes.
                            loggedErr = err;
                        }
                        if (cooler == null)
                            t.Status = "Cooler não encontrado: " + err;
                        else if (cooler.Send(snap.ToReading()))
                        {
                            t.Packet = Convert.ToHexString(cooler.LastPacket);
                            t.Status = "Enviando ao cooler.";
                        }
                        else
                        {
                            Log.Write(LogFile, "Falha ao enviar ao cooler; ele será reaberto.");
                            // nextOpen still holds the time from the last open attempt, so the
                            // reopen can happen on the very next tick.
                            cooler.Dispose();
                            cooler = null;
                            t.Status = "Falha ao enviar ao cooler; tentando reabrir.";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(LogFile, "Erro: " + ex);
                t.Status = "Erro: " + ex.Message;
            }
            // Set after the try so a tick that threw still reports the current cooler state.
            t.CoolerConnected = cooler != null;

            Publish(t);
            write?.Invoke($"{t.Time:HH:mm:ss}  {(snap == null ? "" : snap + "  ->  ")}{t.Status}");
            // The sleep starts after the work, so the real period is intervalMs plus the time
            // spent reading and sending.
            Thread.Sleep(intervalMs);
        }
    }

    // Uma linha JSON por cliente; o cliente que não aceita mais a escrita (ou parou de ler e não a
    // aceita em WriteTimeout) sai da lista, para não travar o laço do driver.
    private static void Publish(Telemetry t)
    {
        // The data is newline-delimited, so clients can split the stream with ReadLine.
        var data = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(t) + "\n");
        NamedPipeServerStream[] clients;
        // The list is copied under the lock, so Drop, which also locks, can remove clients while
        // this loop runs.
        lock (Clients) clients = Clients.ToArray();
        foreach (var c in clients)
        {
            try
            {
                // Wait returns false once WriteTimeout passes, and the client is then dropped.
                if (c.WriteAsync(data).AsTask().Wait(WriteTimeout)) c.Flush();
                else Drop(c);
            }
            catch { Drop(c); }
        }
    }

    private static async Task AcceptLoop()
    {
        while (true)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                pipe = CreatePipe();
                // Each instance serves one client. After it connects, the loop creates a new
                // instance for the next client, up to MaxAllowedServerInstances.
                await pipe.WaitForConnectionAsync();
            }
            catch (Exception ex)
            {
                Log.Write(LogFile, "Erro no pipe: " + ex.Message);
                pipe?.Dispose();
                // The one-second pause keeps a pipe creation error that persists from spinning the
                // loop.
                await Task.Delay(1000);
                continue;
            }
            lock (Clients) Clients.Add(pipe);
            // Not awaited: each client is read on its own task while the loop goes back to
            // accepting.
            _ = Listen(pipe);
        }
    }

    // Comandos do cliente, uma linha cada: PipeProtocol.Pause / Resume.
    private static async Task Listen(NamedPipeServerStream pipe)
    {
        try
        {
            // leaveOpen keeps disposing the reader from closing the pipe. Drop closes it after
            // removing it from the list.
            using var reader = new StreamReader(pipe, Encoding.UTF8, leaveOpen: true);
            string? line;
            while ((line = await reader.ReadLineAsync()) != null)
            {
                // Other lines are ignored. The flag is global, so a command from any client
                // affects every client.
                if (line.Trim() == PipeProtocol.Pause) _paused = true;
                else if (line.Trim() == PipeProtocol.Resume) _paused = false;
            }
        }
        catch { /* o cliente caiu */ }
        // Reached on a clean end of stream and on an error alike. If Publish already dropped this
        // pipe, Remove returns false and the second Dispose has no effect.
        Drop(pipe);
    }

    private static void Drop(NamedPipeServerStream pipe)
    {
        lock (Clients) Clients.Remove(pipe);
        pipe.Dispose();
    }

    private static NamedPipeServerStream CreatePipe()
    {
        // Outside Windows the pipe is created without access rules.
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream(PipeProtocol.Name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

        // O driver roda como SYSTEM e o app como o usuário: usuários autenticados leem e escrevem.
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        // Full control goes to the account the driver runs as, while authenticated users get only
        // read/write.
        security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User!, PipeAccessRights.FullControl, AccessControlType.Allow));
        // The two zeros are the in and out buffer sizes, which are left to the system default.
        return NamedPipeServerStreamAcl.Create(PipeProtocol.Name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
    }
}
