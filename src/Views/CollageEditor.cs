/*
 * Shows an overlay where a list of queue items is assembled into one collage image, reordered and
 * tuned, and then written to disk. Open loads each item on a background task and keeps a small
 * thumbnail, a preview bitmap and the full size for each entry. Rebuild turns those sizes and the
 * current controls into a CollageSpec that ColCanvas shares and draws. Later edits either rebuild
 * the spec or patch it in place, and most of them also save the choice to App.Settings.Collage.
 * OnCreate renders the spec at full resolution off the UI thread, writes the file, closes the
 * overlay and raises Created. A version counter lets Close or a new Open discard image loads that
 * are still running.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CyneNia.Core;

namespace CyneNia.Views;

/// <summary>
/// Área de montagem de colagem (VERTICAL/HORIZONTAL/GRID) dentro do processador rápido.
/// Mantém a ordem das imagens, os redimensionamentos, o preenchimento e a cor de fundo, e mostra o
/// último resultado no canvas conforme o utilizador edita. Abre sobre a área principal (sem janela
/// adicional).
/// </summary>
public partial class CollageEditor : UserControl
{
    /// <summary>
    /// Raised after the file is written, with its path, the source items in their current order and
    /// the replace choice. Close runs just before it, so Closed fires first.
    /// </summary>
    public event Action<string, List<QueueItem>, bool> Created;   // caminho, origens, substituir
    public event EventHandler Closed;

    public bool IsOpen => IsVisible;
    /// <summary>
    /// Shared with ColCanvas. It is null until the first Rebuild and after Open resets it, so every
    /// handler that patches it checks for null first.
    /// </summary>
    private CollageSpec _spec;
    /// <summary>
    /// Captured by Open together with _pdfDpi and reused by OnCreate, so the final render reloads
    /// the sources the same way as the previews.
    /// </summary>
    private bool _autoOrient;
    private CollageOptions Opt => App.Settings.Collage;
    /// <summary>
    /// Entries in display and render order. Move relies on index i here matching cell i of
    /// _spec.AllCells and image i of ColCanvas.Images.
    /// </summary>
    private readonly ObservableCollection<CollageEntry> _entries = new();
    /// <summary>
    /// Set while the code itself writes to the controls, so the change handlers don't treat those
    /// writes as edits or store them in settings.
    /// </summary>
    private bool _loadingUi;
    /// <summary>
    /// Set by canvas edits, size changes and moves. Only OnCancel reads it, to ask before
    /// discarding.
    /// </summary>
    private bool _dirty;
    private bool _ready;
    private int _pdfDpi;
    private int _loadVer;   // invalida cargas lentas de uma colagem já fechada/reaberta

    public CollageEditor()
    {
        InitializeComponent();
        OrderList.ItemsSource = _entries;

        // Drag adjustments on the canvas mark the collage dirty and refresh the size readout.
        ColCanvas.Changed += (_, _) => { _dirty = true; UpdateInfo(); };
        SizeChanged += (_, _) => ApplyResponsive();

        // The radio that gets checked reports it before its group unchecks the previous one, so the
        // layout is read once the group has settled.
        foreach (var r in new[] { LayVertical, LayHorizontal, LayGrid })
            r.IsCheckedChanged += (s, _) => { if (!_loadingUi && ((RadioButton)s).IsChecked == true) Dispatcher.UIThread.Post(OnLayoutChanged); };
        // Columns only matter for the grid, so typing here rebuilds only when Grid is selected.
        ColumnsBox.TextChanged += (_, _) => { if (!_loadingUi && LayGrid.IsChecked == true) OnLayoutChanged(); };
        ChkFill.IsCheckedChanged += (_, _) => OnFillChanged();
        GapBox.TextChanged += (_, _) => OnSpacingChanged();
        MarginBox.TextChanged += (_, _) => OnSpacingChanged();
        BgBox.TextChanged += (_, _) => OnBackgroundChanged();

        // The size boxes apply only on focus loss or Enter, so the text in between is not clamped
        // to the 64–20000 range while it is being typed.
        WidthBox.LostFocus += (_, _) => ApplySizeBoxes();
        HeightBox.LostFocus += (_, _) => ApplySizeBoxes();
        WidthBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) ApplySizeBoxes(); };
        HeightBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) ApplySizeBoxes(); };

        // Format and replace choices go straight into settings. OnCreate reads the checkboxes
        // again when it runs.
        FmtJpg.IsCheckedChanged += (_, _) => { if (!_loadingUi && FmtJpg.IsChecked == true) Opt.Format = OutputFormat.Jpeg; };
        FmtPng.IsCheckedChanged += (_, _) => { if (!_loadingUi && FmtPng.IsChecked == true) Opt.Format = OutputFormat.Png; };
        ChkReplace.IsCheckedChanged += (_, _) => { if (!_loadingUi) Opt.ReplaceOriginals = ChkReplace.IsChecked == true; };
        // Registered as a tunnel handler so the editor sees Escape and Ctrl+Enter before child
        // controls such as the text boxes.
        AddHandler(KeyDownEvent, OnKey, RoutingStrategies.Tunnel);
        // TextChanged arrives later through the dispatcher: the boxes' markup defaults must not
        // overwrite the saved choices, so the handlers start after those queued events.
        Dispatcher.UIThread.Post(() => _ready = true, DispatcherPriority.Background);
    }

    // -------- carregamento / abertura --------

    public async void Open(List<QueueItem> items, bool autoOrient, int pdfDpi)
    {
        _autoOrient = autoOrient;
        _pdfDpi = pdfDpi;
        _dirty = false;
        // The token is captured once per Open. Each image load compares against it after its await,
        // and Close increments the same counter.
        int ver = ++_loadVer;
        _entries.Clear();
        _spec = null;
        ColCanvas.Spec = null;
        ColCanvas.Images = new List<Bitmap>();

        // Columns are clamped to 1–12 here, the same range ReadInt uses later, so the box never
        // shows a value that the layout would change.
        _loadingUi = true;
        LayVertical.IsChecked = Opt.Layout == CollageLayout.Vertical;
        LayHorizontal.IsChecked = Opt.Layout == CollageLayout.Horizontal;
        LayGrid.IsChecked = Opt.Layout == CollageLayout.Grid;
        ColumnsBox.Text = Math.Clamp(Opt.Columns, 1, 12).ToString();
        ColumnsPanel.IsVisible = Opt.Layout == CollageLayout.Grid;
        ChkFill.IsChecked = Opt.Fill;
        GapBox.Text = Opt.Gap.ToString();
        MarginBox.Text = Opt.Margin.ToString();
        BgBox.Text = Opt.Background;
        // Any format other than Png selects JPEG, so exactly one of the two radios ends up
        // checked.
        FmtJpg.IsChecked = Opt.Format != OutputFormat.Png;
        FmtPng.IsChecked = Opt.Format == OutputFormat.Png;
        ChkReplace.IsChecked = Opt.ReplaceOriginals;
        _loadingUi = false;
        UpdateSwatch();

        // The overlay becomes visible before loading so the progress shows. SetBusy also disables
        // Create until HideBusy runs.
        IsVisible = true;
        SetBusy("Carregando imagens…", 0);
        SubText.Text = $"{items.Count} imagens";
        try
        {
            for (int i = 0; i < items.Count; i++)
            {
                // The snapshot is stored in the entry and used again by OnCreate. The fields are
                // copied to locals so the task cannot read values that a later Open has changed.
                var src = items[i].Snapshot();
                bool o = _autoOrient; int d = _pdfDpi;
                // aplica o ajuste de orientação ANTES de medir/preencher (a colagem usa o que é exibido)
                var (thumb, prev, w, h) = await Task.Run(() =>
                {
                    var raw = ImageEngine.LoadEdited(src, o, d, true);
                    // One bitmap fits a 120 px box for the list and one fits 1600 px for the
                    // canvas. The raw W and H are kept so the layout works from full-resolution
                    // proportions.
                    return (ImageEngine.Downscale(raw, 120, 120), ImageEngine.Downscale(raw, 1600, 1600), raw.W, raw.H);
                });
                if (ver != _loadVer) return;     // colagem fechada (ou aberta outra) durante a carga
                _entries.Add(new CollageEntry
                {
                    Item = items[i], Source = src,
                    Name = items[i].Name + (items[i].HasBadge ? " (" + items[i].Badge + ")" : ""),
                    Thumb = UiImage.ToBitmap(thumb), Preview = UiImage.ToBitmap(prev),
                    Width = w, Height = h, Number = i + 1,
                });
                // For example, the third of four items gives a progress of 0.75.
                SetBusy($"Carregando imagens… ({i + 1}/{items.Count})", (i + 1) / (double)items.Count);
            }
            // With no items, Rebuild leaves _spec null and Create does nothing.
            Rebuild();
            HideBusy();
            Focus();
        }
        catch (Exception ex)
        {
            // A failure from a load that has been superseded is ignored without a message.
            if (ver != _loadVer) return;
            HideBusy();
            Log.Write("Colagem: falha ao carregar", ex);
            await Dialog.Alert("Não foi possível abrir as imagens", ex.Message, DialogKind.Error);
            Close();
        }
    }

    private void Close()
    {
        // invalida cargas/renders em segundo plano de uma colagem que não existe mais (evita reabrir a mesa)
        _loadVer++;
        IsVisible = false;
        ColCanvas.Spec = null;
        ColCanvas.Images = new List<Bitmap>();
        // The entries are copied and the list is cleared before the bitmaps are disposed, and the
        // canvas images are replaced first, so nothing still displays a disposed bitmap.
        var old = _entries.ToList();
        _entries.Clear();
        foreach (var en in old) { en.Thumb.Dispose(); en.Preview.Dispose(); }
        Closed?.Invoke(this, EventArgs.Empty);
    }

    private void SetBusy(string text, double progress)
    {
        BusyText.Text = text;
        BusyProgress.Value = progress;
        Busy.IsVisible = true;
        BtnCreate.IsEnabled = false;
    }
    private void HideBusy() { Busy.IsVisible = false; BtnCreate.IsEnabled = true; }

    // -------- responsivo: painel vira aba embaixo na janela estreita --------
    private void ApplyResponsive()
    {
        // Below 860 px the side panel moves under the canvas: the spacer and panel columns
        // collapse to 0 and row 1 takes 0.9 star. Otherwise the panel is 300 px wide, or 340 px
        // from 1300 px up.
        double width = Bounds.Width;
        bool stacked = width < 860;
        Body.ColumnDefinitions[1].Width = new GridLength(stacked ? 0 : 14);
        Body.ColumnDefinitions[2].Width = stacked ? new GridLength(0) : new GridLength(width >= 1300 ? 340 : 300);
        Body.RowDefinitions[1].Height = stacked ? new GridLength(0.9, GridUnitType.Star) : new GridLength(0);
        Grid.SetColumn(PanelScroll, stacked ? 0 : 2);
        Grid.SetRow(PanelScroll, stacked ? 1 : 0);
        PanelScroll.Margin = stacked ? new Avalonia.Thickness(0, 12, 0, 0) : new Avalonia.Thickness(0);
        LblCancel.IsVisible = width >= 560;
        // For example, a 1000 px wide editor gives 1000 − 340 − 80 = 580, a stacked 700 px editor
        // gives 620, and the result never drops below 200.
        HelpText.MaxWidth = Math.Max(200, (stacked ? width : width - 340) - 80);
    }

    // -------- leitura do estado da mesa → CollageSpec --------

    private CollageLayout SelectedLayout =>
        LayHorizontal.IsChecked == true ? CollageLayout.Horizontal :
        LayGrid.IsChecked == true ? CollageLayout.Grid : CollageLayout.Vertical;

    /// <summary>
    /// Empty or unparsable text returns the fallback unclamped. A parsed value is clamped, so "50"
    /// read with the range 1–12 gives 12, and "-5" read with 0–2000 gives 0.
    /// </summary>
    private static int ReadInt(TextBox t, int min, int max, int fallback) =>
        int.TryParse(t.Text, out int v) ? Math.Clamp(v, min, max) : fallback;

    /// <summary>Monta a folha na ordem/configuração atual. Preserva os ajustes finos (cortes/zoom).</summary>
    private void Rebuild()
    {
        // With no entries, the previous spec stays as it is.
        if (_entries.Count == 0) return;
        var sizes = _entries.Select(e => (e.Width, e.Height)).ToList();
        // A fresh spec is built from the entries' full sizes and the current controls: columns
        // default to 2, and gap and margin default to 0. Because it replaces the old spec, drag
        // adjustments and any typed output size are dropped.
        _spec = CollageSpec.Build(SelectedLayout, ReadInt(ColumnsBox, 1, 12, 2), sizes,
            ReadInt(GapBox, 0, 2000, 0), ReadInt(MarginBox, 0, 2000, 0),
            ChkFill.IsChecked == true, BgBox.Text, 12000);
        ColCanvas.Images = _entries.Select(x => x.Preview).ToList();
        ColCanvas.Spec = _spec;
        UpdateSizeBoxes();
        UpdateInfo();
    }

    private void OnLayoutChanged()
    {
        // There is no _loadingUi check here because both callers check it before calling.
        if (!_ready) return;
        ColumnsPanel.IsVisible = LayGrid.IsChecked == true;
        Opt.Layout = SelectedLayout;
        Opt.Columns = ReadInt(ColumnsBox, 1, 12, 2);
        Rebuild();
    }

    private void OnFillChanged()
    {
        if (!_ready || _loadingUi) return;
        Opt.Fill = ChkFill.IsChecked == true;
        // The setting is saved even before a spec exists, so the choice survives when no images
        // have loaded.
        if (_spec == null) return;
        _spec.Fill = Opt.Fill;
        ColCanvas.Refresh();
        UpdateInfo();
    }
    private void OnSpacingChanged()
    {
        if (!_ready || _loadingUi) return;
        int gap = ReadInt(GapBox, 0, 2000, 0), margin = ReadInt(MarginBox, 0, 2000, 0);
        Opt.Gap = gap; Opt.Margin = margin;
        if (_spec == null) return;
        // The spacing is patched by its difference instead of rebuilding, which keeps the drag
        // adjustments. For example, if the gap goes from 10 to 20 with three cells in the widest
        // row and two rows, the width grows by 20 and the height by 10, and neither goes below 64.
        int dGap = gap - _spec.Gap, dMargin = margin - _spec.Margin;
        int rows = _spec.Rows.Count, maxPerRow = _spec.Rows.Max(r => r.Cells.Count);
        _spec.OutWidth = Math.Max(64, _spec.OutWidth + dGap * (maxPerRow - 1) + 2 * dMargin);
        _spec.OutHeight = Math.Max(64, _spec.OutHeight + dGap * (rows - 1) + 2 * dMargin);
        _spec.Gap = gap; _spec.Margin = margin;
        UpdateSizeBoxes(); ColCanvas.Refresh(); UpdateInfo();
    }
    private void OnBackgroundChanged()
    {
        if (!_ready || _loadingUi) return;
        Opt.Background = BgBox.Text;
        UpdateSwatch();
        if (_spec == null) return;
        _spec.Background = BgBox.Text;
        ColCanvas.Refresh();
    }
    private void UpdateSwatch()
    {
        string t = (BgBox.Text ?? "").Trim();
        // A "#" is added so "ff0000" also parses. Invalid text shows white on the swatch only,
        // while the spec still receives the raw text.
        if (!t.StartsWith("#")) t = "#" + t;
        BgSwatch.Background = new SolidColorBrush(Avalonia.Media.Color.TryParse(t, out var c) ? c : Colors.White);
    }
    private void OnBgSwatch(object sender, RoutedEventArgs e)
    {
        // Preset buttons carry their colour in Tag. Setting the text runs OnBackgroundChanged
        // through TextChanged.
        if ((sender as Control)?.Tag is string hex) BgBox.Text = hex;
    }

    /// <summary>Atualiza as caixas de tamanho final (sem disparar reconstrução).</summary>
    private void UpdateSizeBoxes()
    {
        if (_spec == null) return;
        // The boxes are written with _loadingUi set so that ApplySizeBoxes ignores them.
        _loadingUi = true;
        WidthBox.Text = _spec.OutWidth.ToString();
        HeightBox.Text = _spec.OutHeight.ToString();
        _loadingUi = false;
    }
    /// <summary>Reaplica o tamanho final digitado (escala do mosaico inteiro, preserva os cortes).</summary>
    private void ApplySizeBoxes()
    {
        if (_spec == null || _loadingUi) return;
        // Invalid text keeps the current size, and valid text is clamped to 64–20000. Only the
        // output size changes, and the cells scale with it.
        _spec.OutWidth = ReadInt(WidthBox, 64, 20000, _spec.OutWidth);
        _spec.OutHeight = ReadInt(HeightBox, 64, 20000, _spec.OutHeight);
        // This shows the clamped value, so a typed 50 comes back as 64.
        UpdateSizeBoxes();
        _dirty = true;
        ColCanvas.Refresh();
        UpdateInfo();
    }

    private void OnNatural(object sender, RoutedEventArgs e)
    {
        // redistribui das proporções naturais (desfaz o ajuste por arraste)
        Rebuild();
    }
    private void OnResetCells(object sender, RoutedEventArgs e)
    {
        if (_spec == null) return;
        // Clears each cell's own adjustment without changing the layout or the output size.
        foreach (var c in _spec.AllCells) c.Reset();
        ColCanvas.Refresh();
    }

    private void UpdateInfo()
    {
        if (_spec == null) return;
        // For example, 3000 × 2000 shows "6 MP" and 1920 × 1080 shows "2.1 MP".
        double mp = (double)_spec.OutWidth * _spec.OutHeight / 1e6;
        SubText.Text = $"{_entries.Count} imagens • resultado {_spec.OutWidth} × {_spec.OutHeight} px ({mp:0.#} MP)";
        SaveInfo.Text = "Salva em " + Path.Combine(App.Settings.EffectiveOutputRoot, "colagens") +
                        " e entra na fila como uma imagem nova (dá para recortar, aplicar texto nítido, legenda etc.).";
    }

    // -------- ordem das imagens --------

    private void Move(CollageEntry e, int delta)
    {
        int i = _entries.IndexOf(e), j = i + delta;
        // Moves past either end do nothing, for example moving the first entry up gives j = −1.
        if (i < 0 || j < 0 || j >= _entries.Count) return;
        _entries.Move(i, j);
        // Numbers are rewritten for every entry because a move shifts positions. Number raises a
        // change notification, so the list shows the new values at once.
        for (int k = 0; k < _entries.Count; k++) _entries[k].Number = k + 1;
        // A new list is assigned so the canvas picks up the new order.
        ColCanvas.Images = _entries.Select(x => x.Preview).ToList();
        if (_spec != null)
        {
            // The cells at both positions are reset because their stored adjustments belonged to
            // the other image.
            var cells = _spec.AllCells.ToList();
            if (i < cells.Count) cells[i].Reset();
            if (j < cells.Count) cells[j].Reset();
        }
        _dirty = true;
        ColCanvas.Refresh();
    }
    private void OnMoveUp(object sender, RoutedEventArgs e)
    { if ((sender as Control)?.Tag is CollageEntry it) Move(it, -1); }
    private void OnMoveDown(object sender, RoutedEventArgs e)
    { if ((sender as Control)?.Tag is CollageEntry it) Move(it, +1); }

    // -------- ações --------

    private async void OnCreate(object sender, RoutedEventArgs e)
    {
        // The Busy check stops a second create while one is rendering.
        if (_spec == null || _entries.Count == 0 || Busy.IsVisible) return;
        // Applies a size that was typed but not yet committed with Enter or focus loss.
        ApplySizeBoxes();
        // The multiplication is done in long so the check cannot overflow int even for a size grown
        // past the boxes' 20000 cap. For example, 15000 × 17000 = 255,000,000, which is over the limit.
        if ((long)_spec.OutWidth * _spec.OutHeight > 250_000_000L)
        {
            await Dialog.Alert("Colagem grande demais", "Reduza o tamanho final (largura × altura).", DialogKind.Warning);
            return;
        }
        var sources = _entries.Select(en => en.Source).ToList();
        var items = _entries.Select(en => en.Item).ToList();
        // Copies the state into locals so the background task works from the values at this
        // moment.
        var spec = _spec; bool o = _autoOrient; int pdfDpi = _pdfDpi;
        // Uses the DPI from settings, or 300 when it is not positive, and passes it to the
        // encoder.
        int dpi = App.Settings.Process.Dpi > 0 ? App.Settings.Process.Dpi : 300;
        var fmt = FmtPng.IsChecked == true ? OutputFormat.Png : OutputFormat.Jpeg;
        bool replace = ChkReplace.IsChecked == true;
        // Stores the choices the handlers have gathered in settings before the render starts.
        App.Settings.Save();

        SetBusy("Gerando a colagem…", 0);
        try
        {
            string dir = Directory.CreateDirectory(Path.Combine(App.Settings.EffectiveOutputRoot, "colagens")).FullName;
            string baseName = $"colagem_{DateTime.Now:yyyyMMdd_HHmmss}";
            string ext = fmt == OutputFormat.Png ? ".png" : ".jpg";
            string path = Path.Combine(dir, baseName + ext);
            // For example, if colagem_<stamp>.jpg exists, the loop tries colagem_<stamp>_2.jpg,
            // then _3, and so on.
            for (int n = 2; File.Exists(path); n++) path = Path.Combine(dir, $"{baseName}_{n}{ext}");

            byte[] bytes = await Task.Run(() =>
            {
                // Render loads each source at full resolution by index. Progress is posted to the
                // UI thread because the callback runs on the worker.
                var buf = spec.Render(
                    i => ImageEngine.LoadEdited(sources[i], o, pdfDpi, true),
                    (d, t) => Dispatcher.UIThread.Post(() => SetBusy($"Gerando a colagem… ({d}/{t})", d / (double)t)));
                return ImageEngine.Encode(buf, fmt, 95, false, dpi);
            });
            File.WriteAllBytes(path, bytes);
            Log.Write($"Colagem criada: {path} ({spec.OutWidth}×{spec.OutHeight}, {items.Count} imagens)");
            HideBusy();
            // Close runs before Created, so the overlay is hidden and its bitmaps are freed before
            // the listener handles the new file.
            Close();
            Created?.Invoke(path, items, replace);
        }
        catch (Exception ex)
        {
            // On failure the overlay stays open with all adjustments kept, so Create can be tried
            // again.
            HideBusy();
            Log.Write("Colagem: falha ao gerar", ex);
            await Dialog.Alert("Não foi possível criar a colagem", App.Describe(ex), DialogKind.Error);
        }
    }

    private async void OnCancel(object sender, RoutedEventArgs e)
    {
        // Cancel is blocked only while rendering. During loading it is allowed, and Close bumps
        // _loadVer so the pending loads stop.
        if (Busy.IsVisible && (BusyText.Text ?? "").StartsWith("Gerando")) return;   // espera terminar
        // The confirmation appears only after an adjustment has been made.
        if (_dirty && !await Dialog.Confirm("Descartar a colagem?", "Os ajustes feitos nesta colagem serão perdidos.",
                "Descartar", "Continuar", DialogKind.Warning)) return;
        Close();
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        // Keys are ignored while the editor is hidden or the main window's dialog layer is
        // visible.
        if (!IsOpen || MainWindow.Instance?.DialogLayer.IsVisible == true) return;
        // Inside text boxes only Escape acts, so a plain Enter is left to the box's own handler.
        if (e.Source is TextBox && e.Key != Key.Escape) return;
        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        // Null arguments are passed because neither handler uses its sender or event args.
        if (e.Key == Key.Escape) { OnCancel(null, null); e.Handled = true; }
        else if (e.Key == Key.Enter && ctrl) { OnCreate(null, null); e.Handled = true; }
    }
}
