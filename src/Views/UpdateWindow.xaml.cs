/*
 * Dialog that offers the update described by UpdateInfo. It shows the versions and notes and saves
 * the auto-check and skip preferences at once. When self-install is not possible, it opens a
 * download page. Otherwise it downloads, launches the installer and shuts the app down. _working
 * and _cts track the single running download, OnLater acts as cancel while it runs, and ResetUi
 * restores the idle state after cancellation or failure.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CyneNia.Core;

namespace CyneNia.Views;

public partial class UpdateWindow : Window
{
    private readonly UpdateInfo _info;
    private readonly bool _canInstall;
    /// <summary>
    /// Exists only while a download runs: created in OnUpdate and disposed and cleared in ResetUi.
    /// </summary>
    private CancellationTokenSource? _cts;
    private bool _working;

    public UpdateWindow(UpdateInfo info)
    {
        InitializeComponent();
        _info = info;
        SubText.Text = $"Versão {info.Latest} — você está na {info.Current}";
        NotesText.Text = string.IsNullOrWhiteSpace(info.Notes) ? "Correções e melhorias." : info.Notes;

        // Sincroniza e grava a preferência na hora
        ChkAuto.IsChecked = App.Settings.CheckUpdates;
        ChkAuto.Checked += (_, _) => { App.Settings.CheckUpdates = true; App.Settings.Save(); };
        ChkAuto.Unchecked += (_, _) => { App.Settings.CheckUpdates = false; App.Settings.Save(); };

        // Se você já escolheu pular essa versão, não oferece "Pular" de novo
        BtnSkip.Visibility = info.Latest == App.Settings.SkippedVersion ? Visibility.Collapsed : Visibility.Visible;

        // reason is read only when installing is not possible; the main button then changes role
        // to opening the download page.
        _canInstall = Updater.CanSelfInstall(out var reason);
        if (!_canInstall)
        {
            ReasonText.Text = reason!;
            ReasonText.Visibility = Visibility.Visible;
            BtnUpdateText.Text = "Abrir página de download";
        }

        PreviewKeyDown += (_, e) =>
        {
            // Escape goes through OnLater, so during a download it cancels instead of closing; the
            // null arguments are fine because OnLater never reads them.
            if (e.Key == Key.Escape) { OnLater(null!, null!); e.Handled = true; }
        };
    }

    public static void ShowFor(Window owner, UpdateInfo info)
        => new UpdateWindow(info) { Owner = owner }.ShowDialog();

    private void OnDrag(object sender, MouseButtonEventArgs e)
    {
        // Presses that start on a button are left alone so the click still reaches it; any
        // DragMove failure is swallowed.
        if (e.ButtonState == MouseButtonState.Pressed && e.OriginalSource is not System.Windows.Controls.Primitives.ButtonBase)
        {
            try { DragMove(); } catch { }
        }
    }

    private void OnSkip(object sender, RoutedEventArgs e)
    {
        App.Settings.SkippedVersion = _info.Latest;
        App.Settings.Save();
        Close();
    }

    private void OnLater(object sender, RoutedEventArgs e)
    {
        // During a download this button reads "Cancelar" and only signals the token; the window
        // stays open until OnUpdate catches the cancellation and calls ResetUi.
        if (_working) { _cts?.Cancel(); return; }
        Close();
    }

    private async void OnUpdate(object sender, RoutedEventArgs e)
    {
        if (_working) return;

        if (!_canInstall)
        {
            Updater.OpenDownloadPage();
            Close();
            return;
        }

        // Não troca o exe com lote rodando
        if (Owner is MainWindow w && w.IsBusy)
        {
            Dialog.Alert(this, "Processamento em andamento", "Espere o lote atual terminar para atualizar.", DialogKind.Warning);
            return;
        }

        _working = true;
        _cts = new CancellationTokenSource();
        ProgressPanel.Visibility = Visibility.Visible;
        BtnUpdate.IsEnabled = false;
        BtnSkip.Visibility = Visibility.Collapsed;
        ChkAuto.IsEnabled = false;
        BtnLater.Content = "Cancelar";
        StatusText.Text = "Baixando…";

        // Reports are (bytes received, total bytes); a total of 0 or less means an unknown size,
        // so the bar goes indeterminate. Example: 5242880 of 10485760 gives Value 0.5 and "5.0 de
        // 10.0 MB".
        var progress = new Progress<(long, long)>(p =>
        {
            double mb = p.Item1 / 1048576.0;
            if (p.Item2 > 0)
            {
                Bar.IsIndeterminate = false;
                Bar.Value = (double)p.Item1 / p.Item2;
                StatusText.Text = $"Baixando… {mb:0.0} de {p.Item2 / 1048576.0:0.0} MB";
            }
            else
            {
                Bar.IsIndeterminate = true;
                StatusText.Text = $"Baixando… {mb:0.0} MB";
            }
        });

        try
        {
            string exe = await Updater.DownloadAsync(_info, progress, _cts.Token);

            StatusText.Text = "Download conferido (SHA-256). Instalando: o ImageStudio vai fechar e abrir de novo na versão " + _info.Latest + "…";
            Bar.IsIndeterminate = true;
            // After this point cancelling is disabled, because the installer is about to be
            // started.
            BtnLater.IsEnabled = false;
            Log.Write($"Atualização {_info.Current} → {_info.Latest}: iniciando o instalador");

            Updater.LaunchInstaller(exe, _info);

            // O instalador espera o app sair, troca tudo e abre a versão nova
            await Task.Delay(1200);
            if (Owner is MainWindow mw)
            {
                mw.CloseForUpdate();
            }
            else
            {
                Application.Current.Shutdown();
            }
        }
        catch (OperationCanceledException)
        {
            // The message keeps the progress panel visible, because ResetUi only collapses it for
            // an empty status.
            ResetUi("Download cancelado.");
        }
        catch (Exception ex)
        {
            Log.Write("Atualização", ex);
            // An empty status hides the progress panel, since the error is shown in the alert
            // instead.
            ResetUi("");
            Dialog.Alert(this, "Não foi possível atualizar", App.Describe(ex), DialogKind.Error);
        }
    }

    private void ResetUi(string status)
    {
        _working = false;
        _cts?.Dispose();
        _cts = null;
        BtnUpdate.IsEnabled = true;
        BtnLater.Content = "Depois";
        BtnLater.IsEnabled = true;
        ChkAuto.IsEnabled = true;
        Bar.IsIndeterminate = false;
        Bar.Value = 0;
        StatusText.Text = status;
        ProgressPanel.Visibility = string.IsNullOrEmpty(status) ? Visibility.Collapsed : Visibility.Visible;
    }
}
