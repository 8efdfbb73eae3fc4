/*
 * Modal dialog that shows either an automatic error report or a user-initiated feedback form. The
 * user picks a category, writes a comment, and then copies, saves or sends the combined text.
 * ShowError hides the category list and makes the comment optional. ShowManual builds a new
 * report, preselects a category and requires a comment. The send button appears only if the static
 * Sender delegate is set before the window is created. Otherwise the footer explains that the
 * report should be copied or saved. Copy, save and send all run Validate first and report their
 * result in StatusText.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using RiseTemp.Diagnostics;

namespace RiseTemp.UI;

public partial class ReportWindow : Window {
    /// <summary>
    /// Delivery hook: it returns true when the payload was accepted. It is read at construction to
    /// show the button and again on each click.
    /// </summary>
    public static Func<ReportPayload, Task<bool>>? Sender { get; set; }

    /// <summary>
    /// This order matches the radio buttons and is used to find the index to preselect.
    /// </summary>
    public static readonly string[] Categories = { "Problema", "Dica de melhoria", "Outro" };

    private readonly CrashReport _report;
    private readonly bool _manual;

    private ReportWindow(CrashReport report, bool manual, string? category, string? notice) {
        InitializeComponent();
        WindowPlacement.UseDarkTitleBar(this);
        WindowPlacement.CenterOnFittingMonitor(this);
        _report = report;
        _manual = manual;
        DetailsBox.Text = report.Text;

        foreach (var cat in Categories) {
            // The Tag holds the category text, which the Category property reads back later.
            CategoryBox.Children.Add(new RadioButton { Content = cat, Tag = cat });
        }

        if (manual) {
            Title = "Enviar sugestão ou problema";
            TitleText.Text = "Enviar sugestão ou problema";
            MessageText.Text = "Conte o que aconteceu ou o que você gostaria de ver no RiseTemp. O relatório técnico abaixo ajuda a entender o contexto e não contém seu nome de usuário nem o nome do computador.";
            CommentLabel.Text = "Conte sua ideia ou o problema";
            // Case-insensitive match; a null or unknown category selects the first entry.
            int idx = Array.FindIndex(Categories, c => c.Equals(category, StringComparison.OrdinalIgnoreCase));
            ((RadioButton)CategoryBox.Children[idx >= 0 ? idx : 0]).IsChecked = true;
        } else {
            Title = "O RiseTemp encontrou um erro";
            TitleText.Text = "O RiseTemp encontrou um erro";
            // An optional notice is placed above the fixed text, followed by a blank line.
            MessageText.Text = (notice == null ? "" : notice + "\n\n")
                + "Sentimos muito pelo transtorno. Você pode contar o que estava fazendo e copiar ou salvar o relatório para nos ajudar a corrigir. Nenhum dado pessoal é incluído.";
            CommentLabel.Text = "O que você estava fazendo? (opcional)";
            CategoryPanel.Visibility = Visibility.Collapsed;
            DetailsExpander.IsExpanded = false;
        }

        if (Sender != null) {
            SendButton.Visibility = Visibility.Visible;
        } else {
            // Sem canal de envio: mostra para onde mandar o relatório.
            FooterText.Text = "O envio direto para a Lumen Labs chega numa próxima versão. Por enquanto, copie ou salve o relatório e mande para contato@lumenlabs.example";
        }
    }

    public static void ShowError(CrashReport report, string? notice = null) => new ReportWindow(report, false, null, notice).ShowDialog();

    public static void ShowManual(string? category = null) => new ReportWindow(CrashReport.Build(), true, category, null).ShowDialog();

    /// <summary>
    /// In manual mode this is the checked radio's Tag, or "Outro" if none is checked; error reports
    /// always use the fixed label.
    /// </summary>
    private string Category => _manual ? (CategoryBox.Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true)?.Tag as string ?? "Outro") : "Erro automático";

    /// <summary>
    /// Trimmed, so a comment of only whitespace counts as empty.
    /// </summary>
    private string Comment => CommentBox.Text.Trim();

    private bool Validate() {
        // Only manual mode requires a comment; in error mode an empty comment is accepted.
        if (_manual && Comment.Length == 0) {
            StatusText.Foreground = (Brush)FindResource("MutedBrush");
            StatusText.Text = "Escreva um comentário antes de continuar.";
            CommentBox.Focus();
            return false;
        }
        return true;
    }

    /// <summary>
    /// Produces a "Categoria:" line, a "Comentário:" line (using "(sem comentário)" when empty), a
    /// blank line, and then the report text.
    /// </summary>
    private string FullText() =>
        $"Categoria: {Category}{Environment.NewLine}Comentário: {(Comment.Length == 0 ? "(sem comentário)" : Comment)}{Environment.NewLine}{Environment.NewLine}{_report.Text}";

    private void Copy_Click(object sender, RoutedEventArgs e) {
        if (!Validate()) { return; }
        try {
            // Clipboard access can throw, for example when another process holds the clipboard;
            // the catch below shows a message instead.
            Clipboard.SetText(FullText());
            StatusText.Foreground = (Brush)FindResource("AccentBrush");
            StatusText.Text = "Relatório copiado. Cole no e-mail e envie para contato@lumenlabs.example.";
        } catch (Exception ex) {
            AppLog.Warn("Falha ao copiar relatório", ex);
            StatusText.Text = "Não foi possível copiar. Use \"Salvar relatório…\".";
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e) {
        if (!Validate()) { return; }
        var dialog = new SaveFileDialog {
            Title = "Salvar relatório",
            Filter = "Texto (*.txt)|*.txt",
            DefaultExt = ".txt",
            FileName = $"RiseTemp-relatorio-{DateTime.Now:yyyyMMdd-HHmmss}.txt",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
        };
        // A cancelled dialog returns without changing the status text.
        if (dialog.ShowDialog(this) != true) { return; }
        try {
            File.WriteAllText(dialog.FileName, FullText());
            StatusText.Foreground = (Brush)FindResource("AccentBrush");
            StatusText.Text = "Relatório salvo em " + dialog.FileName;
        } catch (Exception ex) {
            AppLog.Warn("Falha ao salvar relatório", ex);
            StatusText.Text = "Não foi possível salvar o arquivo: " + ex.Message;
        }
    }

    private void OpenLogs_Click(object sender, RoutedEventArgs e) {
        try {
            // The folder is created first so opening it works even before any log exists; shell
            // execute opens it in the file manager.
            Directory.CreateDirectory(AppLog.LogDir);
            Process.Start(new ProcessStartInfo(AppLog.LogDir) { UseShellExecute = true });
        } catch (Exception ex) { AppLog.Warn("Falha ao abrir pasta de logs", ex); }
    }

    private async void Send_Click(object sender, RoutedEventArgs e) {
        // Copied once, so a change to Sender while the send is awaited does not affect this click.
        var send = Sender;
        if (send == null || !Validate()) { return; }
        // Disabled to block duplicate sends while waiting; re-enabled afterwards whatever the
        // result.
        SendButton.IsEnabled = false;
        StatusText.Foreground = (Brush)FindResource("MutedBrush");
        StatusText.Text = "Enviando…";
        bool ok;
        try {
            // The payload keeps category, comment and report as separate fields instead of the
            // combined FullText.
            ok = await send(new ReportPayload(Category, Comment, _report.Text));
        } catch (Exception ex) {
            AppLog.Warn("Falha ao enviar relatório", ex);
            ok = false;
        }
        SendButton.IsEnabled = true;
        StatusText.Foreground = (Brush)FindResource(ok ? "AccentBrush" : "MutedBrush");
        StatusText.Text = ok ? "Enviado. Obrigado!" : "Não foi possível enviar. Copie ou salve o relatório e mande para contato@lumenlabs.example";
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
