/*
 * Connects to the local named pipe, reads one JSON Telemetry object per line on a background task,
 * and posts each sample and each connection change to the UI dispatcher. After a failure, a
 * timeout or the end of the stream, the loop waits 2 seconds and reconnects. It stops only when
 * Dispose cancels the token. Send writes a command line over whichever pipe is currently open.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Windows.Threading;
using RiseTemp.Shared;

namespace RiseTemp.UI;

public sealed class PipeClient : IDisposable {
    private readonly Dispatcher _ui;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Volatile because Loop sets and clears it on a background thread while Send reads it from the
    /// caller's thread.
    /// </summary>
    private volatile NamedPipeClientStream? _pipe;

    public event Action<Telemetry>? Received;
    public event Action<bool>? ConnectionChanged;   // true = conectou ao driver, false = perdeu
    public bool Connected { get; private set; }
    public Telemetry? Last { get; private set; }

    public PipeClient(Dispatcher ui) => _ui = ui;

    public void Start() => Task.Run(Loop);

    private async Task Loop() {
        var ct = _cts.Token;
        while (!ct.IsCancellationRequested) {
            try {
                using var pipe = new NamedPipeClientStream(".", PipeProtocol.Name, PipeDirection.InOut, PipeOptions.Asynchronous);
                // If no server appears within 2000 ms, the timeout exception falls into the
                // general catch and the loop retries.
                await pipe.ConnectAsync(2000, ct);
                _pipe = pipe;
                using var reader = new StreamReader(pipe, Encoding.UTF8);
                while (!ct.IsCancellationRequested) {
                    // If no line arrives within 10 seconds, WaitAsync throws, and the connection
                    // is dropped and reopened.
                    var line = await reader.ReadLineAsync(ct).AsTask().WaitAsync(TimeSpan.FromSeconds(10), ct);
                    // Null means the server closed its end of the pipe.
                    if (line == null) { break; }
                    var t = JsonSerializer.Deserialize<Telemetry>(line);
                    if (t != null) {
                        Last = t;
                        // Runs on the UI thread, so ConnectionChanged fires there, and only when
                        // the state actually flips.
                        _ui.BeginInvoke(new Action(() => { SetConnected(true); Received?.Invoke(t); }));
                    }
                }
            } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
                break;
            } catch {
                // pipe indisponível / erro de leitura — tenta de novo
            }
            // The stream is already disposed by now; clearing the field stops Send from picking it
            // up.
            _pipe = null;
            _ui.BeginInvoke(new Action(() => SetConnected(false)));
            // Cancellation during the pause ends the loop.
            try { await Task.Delay(2000, ct); } catch { break; }
        }
    }

    private void SetConnected(bool value) {
        if (Connected == value) { return; }
        Connected = value;
        ConnectionChanged?.Invoke(value);
    }

    public void Send(string command) {
        var p = _pipe;
        if (p == null) { return; }
        var data = Encoding.UTF8.GetBytes(command + "\n");
        // The write runs without being awaited; an error after the null check is swallowed.
        _ = Task.Run(async () => {
            try { await p.WriteAsync(data); await p.FlushAsync(); } catch { /* driver caiu entre o check e o write */ }
        });
    }

    public void Dispose() => _cts.Cancel();
}
