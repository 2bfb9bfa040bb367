/*
 * Main application window: it restores its saved size, fits itself to the screen, and on macOS
 * draws its own draggable top bar. It switches between the image page and the PDF page and routes
 * incoming files to one of them, whether from startup or from later launches. It also shows toasts
 * and one in-window dialog at a time, and runs the update check, download and install flow. The
 * constructor only wires events. OnOpened then fits the window, routes startup files and starts
 * update checks. App.Settings is shared with the rest of the app and saved on close, theme change,
 * skip and install.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CyneNia.Core;
using CyneNia.Views;

namespace CyneNia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Kept until OnOpened rather than routed in the constructor, so the pages receive them once
    /// the window is open; a null array becomes empty.
    /// </summary>
    private readonly string[] _startupFiles;
    /// <summary>
    /// Restarted by every ShowToast, so the newest message always gets the full 3.5 seconds before
    /// HideToast runs.
    /// </summary>
    private readonly DispatcherTimer _toastTimer = new() { Interval = TimeSpan.FromSeconds(3.5) };
    /// <summary>
    /// Paths from later launches collect here; ReceiveExternal restarts the 400 ms timer on each
    /// call, so a burst of launches ends in one RouteFiles call.
    /// </summary>
    private readonly List<string> _pending = new();
    private readonly DispatcherTimer _pendingTimer = new() { Interval = TimeSpan.FromMilliseconds(400) };
    /// <summary>
    /// Set once the user agrees to quit while a batch runs, so the Close() it triggers passes
    /// OnClosing without asking again.
    /// </summary>
    private bool _closeConfirmed;
    /// <summary>
    /// Count 1: the dialog controls in DialogLayer are shared, so a second ShowDialogAsync waits
    /// until the first returns.
    /// </summary>
    private readonly SemaphoreSlim _dialogGate = new(1, 1);

    /// <summary>
    /// Set by each constructor call; Notify and ShowAbout are static and reach the window through
    /// it, doing nothing while it is null.
    /// </summary>
    public static MainWindow? Instance { get; private set; }

    private readonly DispatcherTimer _updateTimer = new() { Interval = TimeSpan.FromHours(6) };
    /// <summary>
    /// Latest newer version found; null means none is known, and the update button then runs a
    /// manual check instead.
    /// </summary>
    private UpdateInfo? _update;
    /// <summary>
    /// Guards CheckUpdatesAsync against overlapping runs, e.g. the six-hour timer firing during a
    /// manual check.
    /// </summary>
    private bool _updateChecking;
    private bool _updateWorking;
    /// <summary>
    /// Lets OnClosing skip the busy-batch prompt when the installer is taking over.
    /// </summary>
    private bool _closingForUpdate;
    private bool _updateCanInstall;
    /// <summary>
    /// Created for each download in OnUpdateGo and disposed in ResetUpdateUi; OnUpdateLater cancels
    /// it while _updateWorking is set.
    /// </summary>
    private CancellationTokenSource? _updateCts;

    public MainWindow() : this(System.Array.Empty<string>()) { }

    public MainWindow(string[] startupFiles)
    {
        Instance = this;
        _startupFiles = startupFiles ?? System.Array.Empty<string>();
        InitializeComponent();
        VersionText.Text = "v" + App.Version;
        Title = "EvvoTro ImageStudio " + App.Version;

        var s = App.Settings;
        // The saved size is never allowed below the XAML minimum; FitToScreen may later lower both
        // minimum and size for small screens.
        Width = Math.Max(MinWidth, s.WindowWidth);
        Height = Math.Max(MinHeight, s.WindowHeight);
        if (s.WindowMaximized) WindowState = WindowState.Maximized;
        UpdateThemeIcon();

        if (OperatingSystem.IsMacOS())
        {
            // On macOS the content extends under the native title strip (52px) so our own top bar
            // takes its place, and the brand is shifted right to clear the native window buttons.
            ExtendClientAreaToDecorationsHint = true;
            ExtendClientAreaChromeHints = Avalonia.Platform.ExtendClientAreaChromeHints.PreferSystemChrome;
            ExtendClientAreaTitleBarHeightHint = 52;
            BrandPanel.Margin = new Thickness(82, 0, 0, 0);
            // Dragging has to be handled explicitly in this mode; it only starts from bare bar
            // space (not a button).
            TitleBar.PointerPressed += OnTitleBarPressed;
        }

        // Wire navigation here.
        NavImages.IsCheckedChanged += (_, __) => OnNav();
        NavPdf.IsCheckedChanged += (_, __) => OnNav();
        _toastTimer.Tick += (_, __) => HideToast();
        _pendingTimer.Tick += (_, __) => FlushPending();
        // Responsive chrome: the wordmark ("ImageStudio") and then the version pill step aside
        // as the window narrows, NAV labels last.
        SizeChanged += (_, __) => ApplyResponsiveTitle();
        Opened += OnOpened;
        Closing += OnClosing;
    }

    private void OnOpened(object? sender, EventArgs e)
    {
        FitToScreen();
        ApplyResponsiveTitle();
        // Startup files go through the same routing as files from later launches, so PDFs and
        // images land on the same page either way.
        if (_startupFiles.Length > 0) RouteFiles(_startupFiles);
        StartUpdateChecks();
    }

    /// <summary>Keep the window inside the visible desktop: a maximised-size default (1400x880)
    /// otherwise overflows the top/bottom of a small laptop screen. Clamp to the working area
    /// and lower the minimum size.</summary>
    private void FitToScreen()
    {
        try
        {
            // Falls back to the primary screen, and leaves the window untouched if neither is
            // known.
            var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
            if (screen == null) return;
            // WorkingArea is in physical pixels, so dividing by the scaling gives
            // device-independent units; a non-positive scaling is treated as 1. A 2880x1800 area
            // at scale 2 gives 1440x900.
            double scale = screen.Scaling <= 0 ? 1 : screen.Scaling;
            double maxW = screen.WorkingArea.Width / scale, maxH = screen.WorkingArea.Height / scale;
            // The minimum is only ever lowered here, so the clamps below can shrink the window on
            // a small screen.
            MinWidth = Math.Min(MinWidth, maxW);
            MinHeight = Math.Min(MinHeight, maxH);
            // A maximized window keeps its state; only a normal one is resized.
            if (WindowState == WindowState.Normal)
            {
                // With a 1440x900 area a saved 1400x880 becomes min(1400, 1353.6) = 1353.6 by
                // min(880, 846) = 846, leaving a 6% margin.
                Width = Math.Max(MinWidth, Math.Min(Width, maxW * 0.94));
                Height = Math.Max(MinHeight, Math.Min(Height, maxH * 0.94));
            }
        }
        catch (Exception ex) { Log.Write("Ajuste à tela", ex); }
    }

    /// <summary>macOS only: drag the window from bare top-bar space, and zoom (maximize/restore)
    /// on a double-click there. A press is ignored if it came from a Button/RadioButton.</summary>
    private void OnTitleBarPressed(object? sender, PointerPressedEventArgs e)
    {
        // Passing true makes the search include the pressed element itself, so a press on a button
        // or nav radio button reaches that control instead of starting a drag.
        if (e.Source is not Visual v || v.FindAncestorOfType<Button>(true) != null
            || v.FindAncestorOfType<RadioButton>(true) != null) return;
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        // The second press of a double-click toggles maximize; any other left press starts a
        // native move.
        if (e.ClickCount == 2)
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        else
            BeginMoveDrag(e);
    }

    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // The prompt appears only when a page is busy and the close was neither confirmed already
        // nor started by the updater.
        if (!_closeConfirmed && !_closingForUpdate && (ProcessPage.IsBusy || PdfPage.IsBusy))
        {
            // Cancel has to be set before the first await; the event returns at that await, so the
            // close is stopped. Confirming then calls Close() again with _closeConfirmed set.
            e.Cancel = true;
            if (await Dialog.Confirm("Processamento em andamento",
                "Há um lote sendo processado. Deseja realmente sair?", "Sair", "Continuar", DialogKind.Warning))
            {
                _closeConfirmed = true;
                Close();
            }
            return;
        }
        var s = App.Settings;
        // A maximize caused by ProcessPage's expand is not remembered as the user's window state.
        s.WindowMaximized = WindowState == WindowState.Maximized && !ProcessPage.MaximizedByExpand;
        // Size is saved only in the normal state, so maximized bounds never overwrite the restored
        // size.
        if (WindowState == WindowState.Normal)
        {
            s.WindowWidth = Bounds.Width;
            s.WindowHeight = Bounds.Height;
        }
        s.Save();
    }

    /// <summary>The wordmark, version pill and NAV labels trim themselves as the window narrows,
    /// so the chrome never clips ("ImageStudio" leaves first, then the pill; labels are the last
    /// to go).</summary>
    private void ApplyResponsiveTitle()
    {
        double w = Bounds.Width;
        // Bounds is zero before the first layout; returning keeps everything visible until a real
        // width is known.
        if (w <= 0) return;
        // At 1100 wide the subtitle and labels show but the version pill is hidden; below 960 all
        // three are hidden and the nav padding shrinks from 16 to 14.
        BrandSub.IsVisible = w >= 1080;
        VersionPill.IsVisible = w >= 1180;
        bool labels = w >= 960;
        NavImagesText.IsVisible = labels;
        NavPdfText.IsVisible = labels;
        NavImages.Padding = NavPdf.Padding = labels ? new Thickness(16, 7) : new Thickness(14, 7);
    }

    private void OnNav()
    {
        // Navigation does nothing until both pages exist.
        if (ProcessPage == null || PdfPage == null) return;
        // Anything but the image tab being checked shows the PDF page.
        bool images = NavImages.IsChecked == true;
        ProcessPage.IsVisible = images;
        PdfPage.IsVisible = !images;
    }

    private void OnToggleTheme(object? sender, RoutedEventArgs e)
    {
        // Flips between dark and light, applies it app-wide, updates the chip icon and saves the
        // choice.
        App.Settings.Theme = App.Settings.Theme == AppTheme.Dark ? AppTheme.Light : AppTheme.Dark;
        App.ApplyTheme(App.Settings.Theme);
        UpdateThemeIcon();
        App.Settings.Save();
    }

    /// <summary>The theme chip shows the ACTION — sun while in dark ("switch to light"), moon
    /// while in light.</summary>
    private void UpdateThemeIcon() => ThemeIcon.Kind = App.Settings.Theme == AppTheme.Dark ? "sun" : "moon";

    private void OnAboutClick(object? sender, RoutedEventArgs e) => ShowAbout();

    /// <summary>App name, version, copyright, and where the settings/logs live, with an option
    /// to check for updates.</summary>
    public static async void ShowAbout()
    {
        string os = OperatingSystem.IsMacOS() ? "macOS" : OperatingSystem.IsLinux() ? "Linux" : "este sistema";
        // DateTime.MinValue marks a check that never succeeded, and the text then says so instead
        // of showing a date.
        string last = App.Settings.LastUpdateCheck > DateTime.MinValue ? App.Settings.LastUpdateCheck.ToString("dd/MM/yyyy HH:mm") : "nunca";
        bool check = await Dialog.Confirm("EvvoTro ImageStudio " + App.Version,
            "Processamento de imagens e conversão de PDF em lote para " + os + ", com a mesma aparência e os mesmos recursos da versão Windows. Tudo embutido: não precisa instalar ImageMagick, Ghostscript nem outras dependências.\n\n© EvvoTro LTDA\n\nConfigurações e registros: " + AppSettings.DataDir + "\nÚltima verificação de atualização: " + last,
            "Verificar atualizações", "Fechar", DialogKind.Info);
        // Runs as a manual check, so the user also gets a dialog when already up to date or when
        // the check fails.
        if (check && Instance != null) await Instance.CheckUpdatesAsync(manual: true);
    }

    /// <summary>
    /// The window is raised even when args holds no files.
    /// </summary>
    public void ReceiveExternal(string[] args)
    {
        BringToFront();
        // Arguments starting with "--" are treated as options and dropped; everything else is
        // queued as a path.
        foreach (var a in args)
            if (!a.StartsWith("--")) _pending.Add(a);
        // Stop then Start restarts the 400 ms countdown, so FlushPending runs once the arguments
        // stop arriving.
        if (_pending.Count > 0) { _pendingTimer.Stop(); _pendingTimer.Start(); }
    }

    private void FlushPending()
    {
        _pendingTimer.Stop();
        // Ordinal comparison drops exact duplicates only; the same path sent twice is added once,
        // but paths that differ in case both pass.
        var files = _pending.Distinct(StringComparer.Ordinal).ToArray();
        _pending.Clear();
        if (files.Length > 0) RouteFiles(files);
    }

    private void RouteFiles(string[] files)
    {
        // PDFs go to the PDF page only if every path exists, is a PDF and that page is already
        // shown. In all other cases the image page is selected and ProcessPage gets all paths,
        // including folders and PDFs.
        bool allPdf = files.All(f => File.Exists(f) && ImageEngine.IsPdf(f));
        if (allPdf && NavPdf.IsChecked == true) PdfPage.AddFiles(files);
        else { NavImages.IsChecked = true; ProcessPage.AddPaths(files); }
    }

    private void BringToFront()
    {
        // A minimized window comes back in the state last saved, maximized or normal.
        if (WindowState == WindowState.Minimized)
            WindowState = App.Settings.WindowMaximized ? WindowState.Maximized : WindowState.Normal;
        Show();
        Activate();
        // Setting Topmost and clearing it again lifts the window above others without leaving it
        // pinned on top.
        Topmost = true;
        Topmost = false;
    }

    // ---------- Toast / dialogs ----------
    public static void Notify(string message, DialogKind kind = DialogKind.Success)
    {
        if (Instance == null) return;
        // On the UI thread the toast shows at once; from any other thread it is posted and shown
        // later.
        if (Dispatcher.UIThread.CheckAccess()) { Instance.ShowToast(message, kind); return; }
        Dispatcher.UIThread.Post(() => Instance.ShowToast(message, kind));
    }

    private void ShowToast(string message, DialogKind kind)
    {
        ToastText.Text = message;
        // Each kind maps to an icon name and a theme resource key; a kind with no case here, such
        // as Question, keeps the success look.
        string ico = "success", accent = "Success";
        switch (kind)
        {
            case DialogKind.Error: ico = "error"; accent = "Danger"; break;
            case DialogKind.Warning: ico = "warning"; accent = "Warning"; break;
            case DialogKind.Info: ico = "info"; accent = "Accent"; break;
            case DialogKind.Success: ico = "success"; accent = "Success"; break;
        }
        ToastIcon.Kind = ico;
        ToastIcon.Foreground = Brush(accent);
        Toast.IsVisible = true;
        Toast.Opacity = 1;
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    private async void HideToast()
    {
        _toastTimer.Stop();
        // The fade to 0 gets 260 ms before the toast is hidden. If ShowToast ran meanwhile,
        // Opacity is back at 1 and the new toast stays visible.
        Toast.Opacity = 0;
        await Task.Delay(260);
        if (Toast.Opacity < 0.05) Toast.IsVisible = false;
    }

    public IBrush Brush(string key)
    {
        // The brush is looked up for the current theme variant, with gray if the key is missing or
        // is not a brush.
        if (this.TryFindResource(key, ActualThemeVariant, out var r) && r is IBrush b) return b;
        return Brushes.Gray;
    }

    // ---------- themed dialogs (serialized) ----------
    public async Task<string?> ShowDialogAsync(string title, string message, DialogKind kind, string ok, string? cancel, bool input, bool password, string? initial)
    {
        // Released in the outer finally, even if the dialog setup throws.
        await _dialogGate.WaitAsync();
        try
        {
            DlgTitle.Text = title;
            DlgMessage.Text = message;

            // Info and any unlisted kind use the accent colours; Question only swaps the icon.
            string ico = "info", accent = "Accent", soft = "AccentSoft";
            switch (kind)
            {
                case DialogKind.Success: ico = "success"; accent = "Success"; soft = "SuccessSoft"; break;
                case DialogKind.Warning: ico = "warning"; accent = "Warning"; soft = "WarningSoft"; break;
                case DialogKind.Error: ico = "error"; accent = "Danger"; soft = "DangerSoft"; break;
                case DialogKind.Question: ico = "help"; break;
            }
            DlgIcon.Kind = ico;
            DlgIcon.Foreground = Brush(accent);
            DlgIconHost.Background = Brush(soft);

            DlgOk.Content = ok;
            DlgCancel.Content = cancel ?? "";
            DlgCancel.IsVisible = cancel != null;

            DlgInput.IsVisible = input;
            // '\0' turns masking off, so the same TextBox serves plain and password input.
            DlgInput.PasswordChar = password ? '•' : '\0';
            DlgInput.Text = initial ?? "";

            // The result contract: null means cancelled, "" means confirmed without input, and
            // otherwise it is the typed text. TrySetResult keeps the first answer and ignores
            // later clicks or keys.
            var tcs = new TaskCompletionSource<string?>();
            void Ok(object? s, RoutedEventArgs e) => tcs.TrySetResult(input ? (DlgInput.Text ?? "") : "");
            void Cancel(object? s, RoutedEventArgs e) => tcs.TrySetResult(null);
            void OnKey(object? s, KeyEventArgs e)
            {
                if (!DialogLayer.IsVisible) return;
                // Without a cancel button, Escape answers "" like OK, so a single-button alert can
                // still be dismissed.
                if (e.Key == Key.Escape) { tcs.TrySetResult(cancel != null ? null : ""); e.Handled = true; }
                else if (e.Key == Key.Enter) { tcs.TrySetResult(input ? (DlgInput.Text ?? "") : ""); e.Handled = true; }
            }

            DlgOk.Click += Ok;
            DlgCancel.Click += Cancel;
            // Tunnel routing runs this handler before the focused TextBox sees the key, so Enter
            // and Escape close the dialog even while typing.
            AddHandler(KeyDownEvent, OnKey, RoutingStrategies.Tunnel);

            DialogLayer.IsVisible = true;
            // Focus is posted at input priority so it happens after the now-visible layer is laid
            // out; input text is selected for overwriting.
            if (input) Dispatcher.UIThread.Post(() => { DlgInput.Focus(); DlgInput.SelectAll(); }, DispatcherPriority.Input);
            else Dispatcher.UIThread.Post(() => DlgOk.Focus(), DispatcherPriority.Input);

            // The finally removes this dialog's handlers before the gate opens, so the next
            // dialog's buttons and keys never complete an old task.
            try { return await tcs.Task; }
            finally
            {
                DlgOk.Click -= Ok;
                DlgCancel.Click -= Cancel;
                RemoveHandler(KeyDownEvent, OnKey);
                DialogLayer.IsVisible = false;
            }
        }
        finally { _dialogGate.Release(); }
    }

    public bool IsBusy => ProcessPage.IsBusy || PdfPage.IsBusy;

    // ---------- automatic updates ----------
    private async void StartUpdateChecks()
    {
        // The auto-check checkbox in the update panel writes straight to settings and saves.
        UpdChkAuto.IsCheckedChanged += (_, __) => { App.Settings.CheckUpdates = UpdChkAuto.IsChecked == true; App.Settings.Save(); };
        // The timer always runs; each tick reads the setting, so turning checks off silences them
        // without stopping the timer.
        _updateTimer.Tick += async (_, __) => { if (App.Settings.CheckUpdates) await CheckUpdatesAsync(manual: false); };
        _updateTimer.Start();
        await Task.Delay(TimeSpan.FromSeconds(3)); // don't slow the window's first paint
        if (App.Settings.CheckUpdates) await CheckUpdatesAsync(manual: false);
    }

    public async Task CheckUpdatesAsync(bool manual)
    {
        // A call made while a check is running returns at once, even a manual one, with no dialog.
        if (_updateChecking) return;
        _updateChecking = true;
        try
        {
            UpdateInfo info;
            try
            {
                info = await Updater.CheckAsync(App.Settings.UpdateBaseUrl);
                // The timestamp is set only after a successful check and is written by the next
                // App.Settings.Save.
                App.Settings.LastUpdateCheck = DateTime.Now;
            }
            catch (Exception ex)
            {
                Log.Write("Verificação de atualização", ex);
                // Failed automatic checks are only logged; only a manual check tells the user.
                if (manual) await Dialog.Alert("Não foi possível verificar",
                    "O portal de downloads não respondeu. Confira a internet e tente de novo.\n\n" + App.Describe(ex),
                    DialogKind.Warning);
                return;
            }

            if (!info.IsNewer)
            {
                // When nothing is newer, the cached update is dropped and the top-bar button is
                // hidden.
                _update = null;
                BtnUpdate.IsVisible = false;
                if (manual) await Dialog.Alert("Você está na versão mais recente", "EvvoTro ImageStudio " + info.Current + ".", DialogKind.Success);
                return;
            }

            _update = info;
            // The longer label with the version is chosen from the width at check time and is not
            // updated on resize.
            BtnUpdateText.Text = Bounds.Width >= 1000 ? "Atualizar para " + info.Latest : "Atualizar";
            BtnUpdate.IsVisible = true;

            if (manual) { ShowUpdate(info); return; }        // the user asked: always show it
            // A skipped version never opens the panel on its own, but the top-bar button stays
            // visible for it.
            if (info.Latest == App.Settings.SkippedVersion) return;
            // A busy batch or an open dialog gets a toast instead of the panel covering them.
            if (IsBusy || DialogLayer.IsVisible) { Notify("Nova versão " + info.Latest + " disponível — clique em Atualizar no topo.", DialogKind.Info); return; }
            ShowUpdate(info);
        }
        finally { _updateChecking = false; }
    }

    private void OnUpdateClick(object? sender, RoutedEventArgs e)
    {
        // With no known update, the button runs a manual check; the returned task is discarded.
        if (_update != null) ShowUpdate(_update);
        else _ = CheckUpdatesAsync(manual: true);
    }

    private void ShowUpdate(UpdateInfo info)
    {
        UpdSub.Text = "Versão " + info.Latest + " — você está na " + info.Current;
        UpdNotes.Text = string.IsNullOrWhiteSpace(info.Notes) ? "Correções e melhorias." : info.Notes;
        UpdChkAuto.IsChecked = App.Settings.CheckUpdates;
        // The skip button is hidden when this version is already skipped.
        UpdBtnSkip.IsVisible = info.Latest != App.Settings.SkippedVersion;

        // When self-install is not possible, the reason is shown and the main button opens the
        // download page instead.
        _updateCanInstall = Updater.CanSelfInstall(out string? why);
        UpdReason.Text = why ?? "";
        UpdReason.IsVisible = !_updateCanInstall;
        UpdBtnGoText.Text = _updateCanInstall ? "Atualizar agora" : "Abrir página de download";
        // An empty status clears any progress or error left from an earlier attempt and hides the
        // progress panel.
        ResetUpdateUi("");
        UpdateLayer.IsVisible = true;
    }

    private void OnUpdateSkip(object? sender, RoutedEventArgs e)
    {
        // Later automatic checks stay silent for this exact version; a newer one prompts again.
        if (_update != null) { App.Settings.SkippedVersion = _update.Latest; App.Settings.Save(); }
        UpdateLayer.IsVisible = false;
    }

    private void OnUpdateLater(object? sender, RoutedEventArgs e)
    {
        // During a download this button reads "Cancelar": it cancels and leaves the panel open.
        // The cancel catch in OnUpdateGo then restores the buttons.
        if (_updateWorking) { _updateCts?.Cancel(); return; }
        UpdateLayer.IsVisible = false;
    }

    private async void OnUpdateGo(object? sender, RoutedEventArgs e)
    {
        if (_updateWorking || _update == null) return;
        if (!_updateCanInstall)
        {
            Updater.OpenDownloadPage();
            UpdateLayer.IsVisible = false;
            return;
        }
        if (IsBusy)
        {
            await Dialog.Alert("Processamento em andamento", "Espere o lote atual terminar para atualizar.", DialogKind.Warning);
            return;
        }

        // A local copy keeps this install tied to the version shown, even if a check replaces
        // _update meanwhile.
        var info = _update;
        _updateWorking = true;
        _updateCts = new CancellationTokenSource();
        UpdProgressPanel.IsVisible = true;
        UpdBtnGo.IsEnabled = false; UpdBtnSkip.IsVisible = false; UpdChkAuto.IsEnabled = false;
        UpdBtnLater.Content = "Cancelar";
        UpdStatus.Text = "Baixando…";
        // Progress created on the UI thread runs its callback there, so the controls can be
        // touched directly. 5242880 of 20971520 bytes gives a bar value of 0.25 and "5.0 de 20.0
        // MB"; a total of 0 or less makes the bar indeterminate.
        var progress = new Progress<(long got, long total)>(p =>
        {
            double mb = p.got / 1048576.0;
            if (p.total > 0) { UpdBar.IsIndeterminate = false; UpdBar.Value = (double)p.got / p.total; UpdStatus.Text = $"Baixando… {mb:0.0} de {p.total / 1048576.0:0.0} MB"; }
            else { UpdBar.IsIndeterminate = true; UpdStatus.Text = $"Baixando… {mb:0.0} MB"; }
        });
        try
        {
            string package = await Updater.DownloadAsync(info, progress, _updateCts.Token);
            UpdStatus.Text = Updater.IsLinuxSystemInstall
                ? "Download conferido (SHA-256). O sistema vai pedir a senha de administrador; depois o ImageStudio abre na versão " + info.Latest + "."
                : "Download conferido (SHA-256). Instalando: o ImageStudio vai fechar e abrir de novo na versão " + info.Latest + "…";
            UpdBar.IsIndeterminate = true;
            UpdBtnLater.IsEnabled = false;   // nothing should interrupt the install
            Log.Write($"Atualização {info.Current} → {info.Latest}: iniciando o instalador");
            // Once the installer is launched the window closes itself; the flag set below lets
            // OnClosing skip the busy prompt, and settings are saved before closing.
            Updater.LaunchInstaller(package, info);
            await Task.Delay(1500);          // give the installer a moment to start before closing
            _closingForUpdate = true;
            App.Settings.Save();
            Close();
        }
        catch (OperationCanceledException)
        {
            // A cancel leaves the status text showing, so the progress panel stays visible with
            // that message.
            ResetUpdateUi("Download cancelado.");
        }
        catch (Exception ex)
        {
            Log.Write("Atualização", ex);
            ResetUpdateUi("");
            await Dialog.Alert("Não foi possível atualizar", App.Describe(ex), DialogKind.Error);
        }
    }

    private void ResetUpdateUi(string status)
    {
        _updateWorking = false;
        // The token source is disposed and cleared, so a stale one can never be cancelled by
        // OnUpdateLater.
        _updateCts?.Dispose(); _updateCts = null;
        UpdBtnGo.IsEnabled = true;
        UpdBtnLater.Content = "Depois";
        UpdBtnLater.IsEnabled = true;
        UpdChkAuto.IsEnabled = true;
        UpdBar.IsIndeterminate = false; UpdBar.Value = 0;
        UpdStatus.Text = status;
        // The progress panel stays visible only when there is a status message to show.
        UpdProgressPanel.IsVisible = !string.IsNullOrEmpty(status);
    }
}
