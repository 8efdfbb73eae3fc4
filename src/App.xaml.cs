/*
 * Runs the tray application as a single instance. A named mutex decides which process owns the
 * session, and a named auto-reset event lets a second launch wake the owner to show its panel
 * before exiting. Startup wires the global exception handlers and starts the pipe client, whose
 * telemetry feeds the history and the tray icon. It also schedules the crash-report and conflict
 * checks at idle priority. Install and uninstall go through an elevated run of the same
 * executable, and a first install hands over to the installed copy.
 */
using System.Diagnostics;
using RiseTemp.Diagnostics;
using RiseTemp.Driver;
using RiseTemp.UI;

namespace RiseTemp;

/// <summary>
/// App de bandeja. Os comandos que precisam de privilégio (instalar/desinstalar
/// o serviço) rodam elevados, pela janela de permissão do Windows.
/// </summary>
public partial class App : System.Windows.Application
{
    /// <summary>
    /// Both names refer to kernel objects shared by every launch in the same session, so renaming
    /// either breaks the handoff between instances.
    /// </summary>
    private const string MutexName = "RiseTemp.SingleInstance";
    private const string ShowEventName = "RiseTemp.Show";

    private System.Threading.Mutex? _mutex;
    /// <summary>
    /// True only when this process acquired the mutex, including the abandoned case. OnExit
    /// releases it only then, because releasing an unowned mutex throws.
    /// </summary>
    private bool _ownsMutex;
    private System.Threading.EventWaitHandle? _showEvent;
    private TrayIcon? _tray;
    private MainWindow? _window;
    /// <summary>
    /// Set by the first close notice and also by Quit, so closing the window during shutdown shows
    /// no tray hint.
    /// </summary>
    private bool _toldAboutTray;
    private bool _showingCrash;
    private readonly Queue<DateTime> _crashTimes = new();   // erros recentes, para detectar loop de falhas
    /// <summary>
    /// Remembers whether the last check saw the conflicting software running, so the notice fires
    /// once per transition into that state rather than on every check.
    /// </summary>
    private bool _conflictNotified;
    public PipeClient Client { get; private set; } = null!;

    public TelemetryHistory History { get; } = new();

    /// <summary>
    /// O app não está rodando da pasta de instalação: o painel abre mesmo com
    /// --tray. Não é falha: é o estado da primeira execução.
    /// </summary>
    public bool NeedsSetup { get; private set; }

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        var waitForPrevious = e.Args.Any(a => a.Equals("--wait", StringComparison.OrdinalIgnoreCase));
        _mutex = new System.Threading.Mutex(false, MutexName);
        // With --wait, this process blocks up to 15 seconds for the previous owner to release the
        // mutex; otherwise it tests once without waiting.
        try { _ownsMutex = _mutex.WaitOne(waitForPrevious ? 15000 : 0); }
        catch (System.Threading.AbandonedMutexException) { _ownsMutex = true; }   // a instância anterior morreu sem liberar; seguimos rodando

        if (!_ownsMutex)
        {
            // Signals the owner's show event, whose listener thread opens the main window. This
            // process then exits without creating the pipe client or the tray icon.
            try { System.Threading.EventWaitHandle.OpenExisting(ShowEventName).Set(); }
            catch { /* instância anterior travada: não há o que acordar */ }
            Shutdown();
            return;
        }

        AppLog.Info($"RiseTemp {AppInfo.Version} iniciando. Argumentos: " + (e.Args.Length == 0 ? "(nenhum)" : string.Join(' ', e.Args)));

        DispatcherUnhandledException += OnDispatcherUnhandledException;
        // This handler can run on any thread, often while the process is dying, so it only logs
        // and saves a report; ShowPendingCrash can offer that report on the next start.
        AppDomain.CurrentDomain.UnhandledException += (_, a) =>
        {
            var ex = a.ExceptionObject as Exception;
            AppLog.Error("Exceção não tratada (AppDomain)" + (a.IsTerminating ? " - o app será encerrado" : ""),
                ex ?? new Exception(a.ExceptionObject?.ToString()));
            try { CrashReport.Build(ex).Save(); } catch { /* sem acesso ao disco no pior caso */ }
        };
        TaskScheduler.UnobservedTaskException += (_, a) =>
        {
            AppLog.Warn("Exceção de Task não observada", a.Exception);
            a.SetObserved();
        };
        base.OnStartup(e);

        // The event is created only after ownership is confirmed. A later launch's OpenExisting
        // finds it, and AutoReset means each Set wakes the loop once.
        _showEvent = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, ShowEventName);
        new System.Threading.Thread(() =>
            {
                // WaitOne blocks this background thread, and each signal is marshalled to the UI
                // thread, where windows must be touched. IsBackground keeps the thread from
                // holding the process open.
                while (_showEvent.WaitOne())
                    Dispatcher.BeginInvoke(ShowMainWindow);
            })
            { IsBackground = true }.Start();

        NeedsSetup = !AppInfo.RunningFromInstallDir;

        Client = new PipeClient(Dispatcher);
        _tray = new TrayIcon(this, Client);
        // Both handlers are subscribed before Start, so no event raised once the client starts is
        // missed.
        Client.Received += t =>
        {
            History.Add(t);
            _tray.Update(t);
        };
        Client.ConnectionChanged += _ => _tray.Update(Client.Last);

        Client.Start();

        // Logging off or shutting Windows down takes the same teardown path as the tray menu.
        SessionEnding += (_, _) => Quit();

        // The panel opens unless --tray was passed. A copy not running from the install folder
        // always opens it, so setup can be done.
        if (!e.Args.Any(a => a.Equals("--tray", StringComparison.OrdinalIgnoreCase)) || NeedsSetup)
            ShowMainWindow();

        // The exception is thrown at idle priority after startup, so it goes through
        // OnDispatcherUnhandledException like a real UI error.
        if (e.Args.Any(a => a.Equals("--test-crash", StringComparison.OrdinalIgnoreCase)))
            Dispatcher.BeginInvoke(new Action(() => throw new InvalidOperationException("Erro de teste (--test-crash)")),
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);

        // Idle priority defers the check until the window and the tray are up.
        Dispatcher.BeginInvoke(ShowPendingCrash, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

        // Only the installed copy checks for conflicts: once at idle, then every 10 minutes.
        if (!NeedsSetup)
        {
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(10) };
            timer.Tick += async (_, _) => await CheckConflictAsync();
            timer.Start();
            Dispatcher.BeginInvoke(new Action(async () => await CheckConflictAsync()), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
    }

    /// <summary>
    /// A notice is shown only on a change into Running. The flag goes back to false when a check
    /// sees any other level, so a later restart of the other software notifies again. A failed
    /// check only logs and leaves the flag as it was.
    /// </summary>
    private async Task CheckConflictAsync()
    {
        try
        {
            var conflict = await Conflicts.CheckAsync();
            var running = conflict.Level == Conflicts.Level.Running;
            if (running && !_conflictNotified)
            {
                AppLog.Warn($"Software original da Rise Mode ativo: processos=[{string.Join(", ", conflict.RunningProcesses)}] tifSer={conflict.ServiceState ?? "-"}");
                _tray?.Notify("Software da Rise Mode ativo",
                    "Ele disputa o display com o RiseTemp e os números ficam piscando. Abra o painel para desativá-lo.");
            }
            _conflictNotified = running;
        }
        catch (Exception ex) { AppLog.Warn("Falha ao verificar o software original da Rise Mode", ex); }
    }

    /// <summary>Se a execução anterior morreu por uma falha não tratada, oferece o relato.</summary>
    private void ShowPendingCrash()
    {
        try
        {
            // The report is marked as seen before the window opens, so it is offered once even if
            // showing it fails.
            var pending = CrashReport.PendingFromLastRun();
            if (pending == null) return;
            CrashReport.MarkSeen();
            ReportWindow.ShowError(pending, "Na última vez, o RiseTemp fechou por causa de um erro.");
        }
        catch (Exception ex) { AppLog.Warn("Falha ao mostrar aviso do último erro", ex); }
    }

    // Erro no despacho da UI (evento de clique, binding, render). O Handled evita o crash do processo;
    // o `_showingCrash` evita abrir várias janelas se a exceção disparar em série.
    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        e.Handled = true;
        AppLog.Error("Exceção não tratada (Dispatcher)", e.Exception);

        // Só a falha repetida em sequência fecha o app; uma isolada só mostra a tela de erro.
        // Janela deslizante de 60 segundos.
        var now = DateTime.UtcNow;
        // Each failure is queued, and entries more than 60 s older than the current one are
        // dropped from the front. Failures at 0, 10, 20 and 30 s give a count of 4 and end the
        // app. A fifth failure at 75 s instead drops the first two and leaves 3.
        _crashTimes.Enqueue(now);
        while (_crashTimes.Count > 0 && now - _crashTimes.Peek() > TimeSpan.FromSeconds(60)) _crashTimes.Dequeue();
        var loop = _crashTimes.Count > 3;   // a falha ocorreu mais de 3 vezes em 60 s: encerra
        // While a report window is already open, a new failure is still logged and counted but
        // returns here: no second window opens and no loop check runs.
        if (_showingCrash) return;

        _showingCrash = true;
        try
        {
            var report = CrashReport.Build(e.Exception);
            report.Save();
            CrashReport.MarkSeen();
            ReportWindow.ShowError(report, null);
        }
        catch (Exception ex) { AppLog.Error("Falha ao mostrar a tela de erro", ex); }
        finally { _showingCrash = false; }

        // Quit runs only after the report has been saved and passed to ShowError.
        if (loop)
        {
            AppLog.Error("Erros repetidos (mais de 3 em 60 s); encerrando o app.");
            Quit();
        }
    }

    /// <summary>Abre o relato manual (registrar um defeito). `category` deixa o assunto pré-selecionado.</summary>
    public void ShowReport(string? category = null)
    {
        try { ReportWindow.ShowManual(category); }
        catch (Exception ex) { AppLog.Error("Falha ao abrir a janela de relato", ex); }
    }

    public void ShowMainWindow()
    {
        // One MainWindow is reused while it is open. Closed clears the field, so the next call
        // builds a fresh one.
        if (_window == null)
        {
            _window = new MainWindow(this);
            _window.Closed += (_, _) =>
            {
                _window = null;
                // The tray hint appears at most once per run, and never in a copy that still needs
                // setup.
                if (!_toldAboutTray && !NeedsSetup)
                {
                    _toldAboutTray = true;
                    _tray?.Notify("RiseTemp continua rodando",
                        "O painel foi fechado, mas o ícone fica aqui na bandeja. Use \"Sair\" no menu para encerrar.");
                }
            };
        }
        _window.Show();
        // Show alone doesn't restore a minimized window, so its state is reset before Activate
        // brings it forward.
        if (_window.WindowState == System.Windows.WindowState.Minimized)
            _window.WindowState = System.Windows.WindowState.Normal;
        _window.Activate();
    }

    /// <summary>Roda `--install` (UAC). Retorna null se deu certo, ou a mensagem de erro.</summary>
    public async Task<string?> InstallAsync()
    {
        var code = await Installer.RunElevatedAsync("--install");
        if (code == null) return "A instalação foi cancelada na janela de permissão do Windows.";   // o usuário cancelou o UAC, não quebrou
        if (code != 0)
        {
            var msg = $"A instalação falhou (código {code}).\n\n{Installer.LastLogLines(8)}";
            // The message box appears only when there is no panel to display the returned text.
            if (_window == null)
                System.Windows.MessageBox.Show(msg, "RiseTemp", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return msg;
        }
        // A successful install from a non-installed copy enables autostart, starts the installed
        // exe and quits. The new copy gets the mutex once OnExit here releases it.
        if (!AppInfo.RunningFromInstallDir)
        {
            // An autostart failure is only logged, so it doesn't turn a successful install into an
            // error.
            try { Autostart.Set(true); }
            catch (Exception ex) { AppLog.Warn("Não foi possível ativar o início automático", ex); }
            // Abre a cópia instalada; o --wait faz ela esperar esta instância liberar o mutex.
            Process.Start(new ProcessStartInfo(AppInfo.InstalledExe, "--wait") { UseShellExecute = true });
            Quit();
        }
        else
        {
            // Running from the install folder, a rerun of --install only needs a tray notice.
            _tray?.Notify("RiseTemp", "Serviço do cooler reinstalado e iniciado.");
        }
        return null;
    }

    public async Task UninstallAsync()
    {
        // Any answer but Yes, including closing the dialog, aborts before elevation.
        if (System.Windows.MessageBox.Show(
                "Desinstalar o RiseTemp?\n\n" +
                "O serviço que envia a temperatura para o cooler será removido e o " +
                "software original da Rise Mode será reativado (se estiver instalado).",
                "Desinstalar RiseTemp", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
            return;

        var code = await Installer.RunElevatedAsync("--uninstall --restore-original");
        // A declined elevation prompt returns silently, without any message.
        if (code == null) return;
        if (code != 0)
        {
            System.Windows.MessageBox.Show("A desinstalação falhou.\n\n" + Installer.LastLogLines(8),
                "RiseTemp", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return;
        }
        // Autostart is cleared only after the elevated uninstall reported success.
        Autostart.Set(false);
        System.Windows.MessageBox.Show("RiseTemp desinstalado.", "RiseTemp",
            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        Quit();
    }

    public static void OpenUrl(string url)
    {
        // UseShellExecute makes the shell open the URL with the default handler.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { /* sem navegador padrão configurado */ }
    }

    /// <summary>
    /// Tears down the window, the tray and the pipe client before Shutdown. Setting _toldAboutTray
    /// first keeps the window's Closed handler from posting a notice while the icon is being
    /// removed.
    /// </summary>
    public void Quit()
    {
        _toldAboutTray = true;
        _window?.Close();
        _tray?.Dispose();
        _tray = null;
        Client?.Dispose();
        Shutdown();
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        // Covers exits that don't go through Quit; after Quit the field is already null.
        _tray?.Dispose();
        // A mutex must be released on the thread that acquired it. OnStartup and OnExit both run
        // on the UI thread, so this holds.
        if (_ownsMutex)
            try { _mutex?.ReleaseMutex(); } catch { }
        _mutex?.Dispose();
        base.OnExit(e);
    }
}

/// <summary>
/// Identity constants and fixed paths: the install folder under Program Files, and the shared data
/// folder under the common application data folder, where Log writes.
/// </summary>
internal static class AppInfo
{
    public const string Name = "RiseTemp";
    public const string Company = "System Bee Solutions";
    public const string Site = "https://quarato.example";
    public const string Email = "contato@quarato.example";
    public const string PawnIOSite = "https://pawnio.eu/";

    public static readonly string InstallDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RiseTemp");
    public static readonly string InstalledExe = Path.Combine(InstallDir, "RiseTemp.exe");
    public static readonly string DataDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RiseTemp");

    public const string TaskName = "RiseTempDriver";
    public const string RunValue = "RiseTemp";

    public static string Version => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>
    /// If ProcessPath is null, the install path is assumed, which makes RunningFromInstallDir true.
    /// </summary>
    public static string ExePath => Environment.ProcessPath ?? InstalledExe;

    public static bool IsInstalled => File.Exists(InstalledExe);

    /// <summary>
    /// Both paths are normalized and compared case-insensitively, as Windows paths are.
    /// </summary>
    public static bool RunningFromInstallDir =>
        string.Equals(Path.GetFullPath(ExePath), Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase);
}
