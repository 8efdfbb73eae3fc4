/*
 * Shows the dashboard: it subscribes to the pipe client's telemetry and connection events, and
 * each event redraws the cooler scene, the four gauges, the history chart and the status texts
 * from the newest telemetry. The handlers are removed again on Closed, and memory slots and the
 * conflict check are loaded once on Loaded. The buttons only hand their work to App or to the
 * client.
 */
using System.Windows;
using System.Windows.Controls;
using RiseTemp.Driver;
using RiseTemp.Shared;
using RiseTemp.UI.Controls;

namespace RiseTemp.UI;

// Painel: a cena do cooler, os medidores, o histórico e o estado do driver. O App cria um novo a cada abertura.
public partial class MainWindow : Window {
    private readonly App _app;

    public MainWindow(App app) {
        InitializeComponent();
        WindowPlacement.UseDarkTitleBar(this);
        WindowPlacement.CenterOnFittingMonitor(this);
        _app = app;

        CpuLoadGauge.Accent = Palette.Cpu;
        RamGauge.Accent = Palette.Ram;
        SetupBanner.Visibility = app.NeedsSetup ? Visibility.Visible : Visibility.Collapsed;
        UninstallButton.Visibility = AppInfo.IsInstalled ? Visibility.Visible : Visibility.Collapsed;
        SiteLink.Inlines.Add(AppInfo.Site);

        app.Client.Received += OnReceived;
        app.Client.ConnectionChanged += OnConnectionChanged;
        // Each opening gets a new window, so without unsubscribing here a closed window would keep
        // being called on every packet.
        Closed += (_, _) => {
            app.Client.Received -= OnReceived;
            app.Client.ConnectionChanged -= OnConnectionChanged;
        };
        // Stops the scene's animation while minimized and resumes it on restore.
        StateChanged += (_, _) => Scene.Running = WindowState != WindowState.Minimized;
        Loaded += async (_, _) => await LoadHardwareAsync();
        // Draws the last known telemetry at once instead of waiting for the next packet.
        ShowTelemetry(app.Client.Last);
    }

    private void OnReceived(Telemetry t) => ShowTelemetry(t);

    /// <summary>
    /// A connection change brings no packet, so the last one is redrawn with the new connected
    /// state, which turns the gauges off and the status back to waiting.
    /// </summary>
    private void OnConnectionChanged(bool connected) => ShowTelemetry(_app.Client.Last);

    private void ShowTelemetry(Telemetry? t) {
        // Live needs both a connection and a packet. After a disconnect, the last packet still
        // feeds the scene and details, but the gauges and status show it as stale.
        var live = _app.Client.Connected && t != null;
        if (t != null) { Scene.SetTelemetry(t, _app.Client.Connected); }
        Gauge(CpuTempGauge, t?.CpuTemp, live);
        Gauge(GpuTempGauge, t?.GpuTemp, live);
        Gauge(CpuLoadGauge, t?.CpuLoad, live);
        Gauge(RamGauge, t?.MemLoad, live);
        Chart.SetData(_app.History.Items);

        StatusText.Text = live ? t!.Status : "Aguardando o driver...";
        DetailText.Text = t == null ? "" : $"Fontes: {t.Sources}\nPacote: {(t.Packet.Length == 0 ? "—" : t.Packet)}";
        PawnIOText.Visibility = live && !t!.PawnIO ? Visibility.Visible : Visibility.Collapsed;
        // A null telemetry or a Paused of false both give "Pausar envio".
        PauseButton.Content = t?.Paused == true ? "Retomar envio" : "Pausar envio";
    }

    private static void Gauge(ArcGauge gauge, int? value, bool live) {
        // A null reading is drawn as 0 and not live. For example, a null GpuTemp while connected
        // gives Live false and animates to 0.
        gauge.Live = live && value != null;
        gauge.AnimateTo(value ?? 0);
        gauge.InvalidateVisual();
    }

    // Pentes de memória e o software original: lidos uma vez, quando a janela abre.
    private async Task LoadHardwareAsync() {
        var info = await MemoryInfo.LoadAsync();
        if (info.Known) {
            Scene.SetMemorySlots(info.Populated, info.Sticks);
            MemoryText.Text = info.Summary;
        }

        var conflict = await Conflicts.CheckAsync();
        if (conflict.Level == Conflicts.Level.Running) {
            var what = conflict.RunningProcesses.Length > 0 ? string.Join(", ", conflict.RunningProcesses) : "o serviço " + conflict.ServiceState;
            ConflictText.Text = $"O software original da Rise Mode está ativo ({what}). Ele disputa o display com o RiseTemp e os números ficam piscando.";
            ConflictBanner.Visibility = Visibility.Visible;
        }
    }

    // "Instalar" e "Desativar": a instalação também desativa o software original.
    private async void Install_Click(object sender, RoutedEventArgs e) {
        var button = (Button)sender;
        // Stays disabled while awaiting, so a second click cannot start another install.
        button.IsEnabled = false;
        var error = await _app.InstallAsync();
        button.IsEnabled = true;
        if (error != null) {
            MessageBox.Show(this, error, "RiseTemp", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Pause_Click(object sender, RoutedEventArgs e) =>
        _app.Client.Send(_app.Client.Last?.Paused == true ? PipeProtocol.Resume : PipeProtocol.Pause);

    private void Report_Click(object sender, RoutedEventArgs e) => _app.ShowReport();

    private async void Uninstall_Click(object sender, RoutedEventArgs e) => await _app.UninstallAsync();

    private void PawnIO_Click(object sender, RoutedEventArgs e) => App.OpenUrl(AppInfo.PawnIOSite);

    private void Site_Click(object sender, RoutedEventArgs e) => App.OpenUrl(AppInfo.Site);
}
