/*
 * Puts a tray icon with a menu to open the panel, pause or resume sending, report and quit.
 * Double-click opens the panel. Update rewrites the tooltip from telemetry, Notify shows a
 * five-second balloon, and Dispose hides the icon.
 */
using System.Windows.Forms;
using RiseTemp.Shared;

namespace RiseTemp.UI;

// Ícone da bandeja (NotifyIcon do WinForms). O programa não traz um arquivo de ícone: usa o ícone padrão de aplicativo.
public sealed class TrayIcon : IDisposable {
    private readonly PipeClient _client;
    private readonly NotifyIcon _icon;

    public TrayIcon(App app, PipeClient client) {
        _client = client;
        var pause = new ToolStripMenuItem("Pausar envio", null,
            (_, _) => client.Send(client.Last?.Paused == true ? PipeProtocol.Resume : PipeProtocol.Pause));
        var menu = new ContextMenuStrip();
        menu.Items.Add("Abrir painel", null, (_, _) => app.ShowMainWindow());
        menu.Items.Add(pause);
        menu.Items.Add("Enviar sugestão ou problema", null, (_, _) => app.ShowReport());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Sair", null, (_, _) => app.Quit());
        // The menu is built once, so the pause label is refreshed each time it opens, from the
        // last reported Paused value.
        menu.Opening += (_, _) => pause.Text = client.Last?.Paused == true ? "Retomar envio" : "Pausar envio";

        _icon = new NotifyIcon { Icon = System.Drawing.SystemIcons.Application, ContextMenuStrip = menu, Visible = true };
        _icon.DoubleClick += (_, _) => app.ShowMainWindow();
        Update(client.Last);
    }

    public void Update(Telemetry? t) {
        // For example, CpuTemp 55 and GpuTemp null give "CPU 55°C  GPU —".
        static string F(int? v) => v is null ? "—" : $"{v}°C";
        _icon.Text = _client.Connected && t != null
            ? $"RiseTemp\nCPU {F(t.CpuTemp)}  GPU {F(t.GpuTemp)}"
            : "RiseTemp\nAguardando o driver...";
    }

    public void Notify(string title, string text) => _icon.ShowBalloonTip(5000, title, text, ToolTipIcon.Info);

    public void Dispose() {
        _icon.Visible = false;
        _icon.Dispose();
    }
}
