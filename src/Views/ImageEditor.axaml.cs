/*
 * Runs an in-window image editor with three tabs: crop, cuts and an enhancement preview. Open
 * picks the starting tab and calls LoadItem, which loads the item's image on a worker thread. It
 * keeps a copy scaled down to fit 2000×2000 as the base buffer, and ApplyTab then chooses which
 * bitmap the canvas shows. The cropped buffer is derived from that base and reused while the crop
 * key stays the same; rebuilding it also drops the enhanced bitmap. A load version counter lets
 * results from a load that was replaced, or from a closed editor, be thrown away. The _ready and
 * _loadingUi flags stop the handlers from reacting while code sets controls itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CyneNia.Core;

namespace CyneNia.Views;

/// <summary>
/// Editor de imagem dentro da tela principal (recorte, cortes e melhora de texto),
/// com "antes e depois" da melhora.
/// </summary>
public partial class ImageEditor : UserControl
{
    public Func<QueueItem?, EditResult, QueueItem?>? Commit { get; set; }

    public event EventHandler? Closed;

    private QueueItem? _item;
    private bool _autoOrient;
    private int _pdfDpi;

    private Buf? _base;                  // imagem base: giro automático
    private Buf? _cropped;               // após o recorte (cacheado por chave de recorte)
    private Bitmap? _baseBmp, _croppedBmp, _enhancedBmp;
    private string? _croppedKey;
    private int _fullW, _fullH;
    /// <summary>
    /// Debounce timer for the enhancement preview; each tick stops the timer before rendering, so
    /// one start gives at most one render.
    /// </summary>
    private readonly DispatcherTimer _enhTimer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    /// <summary>
    /// Version counters for async work: a task keeps the value it started with and drops its result
    /// if the counter has moved on.
    /// </summary>
    private int _enhVer, _loadVer;
    /// <summary>
    /// _ready stays false until the constructor ends, and _loadingUi is true while code fills the
    /// controls, so those changes are not taken as user edits.
    /// </summary>
    private bool _loadingUi, _dirty, _ready;
    /// <summary>
    /// Records that the user toggled the enhancement checkbox for the current item; LoadItem resets
    /// it.
    /// </summary>
    private bool _enhanceTouched;

    public bool IsOpen => IsVisible;
    public bool HasChanges => _dirty;
    public QueueItem? Item => _item;

    public ImageEditor()
    {
        InitializeComponent();
        // Stopping first means a tick renders once instead of repeating every 200 ms.
        _enhTimer.Tick += async (_, _) => { _enhTimer.Stop(); await RenderEnhanceAsync(); };

        EdCanvas.Changed += (_, _) =>
        {
            // Any crop or cut edit on the canvas marks the item as changed.
            _dirty = true;
            UpdateInfo();
        };
        EdCanvas.ZoomChanged += (_, _) => UpdateZoomUi();
        SizeChanged += (_, _) => ApplyResponsive();

        // A radio group raises the new tab's change before it clears the old tab, so the old
        // tab's uncheck is the moment both states are settled.
        foreach (var tab in new[] { TabCrop, TabCuts, TabEnhance })
            tab.IsCheckedChanged += (s, _) => { if (_ready && !_loadingUi && ((RadioButton)s!).IsChecked != true) ApplyTab(); };

        ShowBefore.IsCheckedChanged += (_, _) => { if (_ready) ScheduleEnhance(); };
        // Radio buttons also raise the event when they are unchecked, so only the newly checked
        // option sets the click kind.
        ClickVertical.IsCheckedChanged += (_, _) => { if (_ready && ClickVertical.IsChecked == true) EdCanvas.ClickKind = CutKind.Vertical; };
        ClickHorizontal.IsCheckedChanged += (_, _) => { if (_ready && ClickHorizontal.IsChecked == true) EdCanvas.ClickKind = CutKind.Horizontal; };
        // Reading direction changes how the pieces are ordered, so the cut state is refreshed with
        // it.
        ChkRtl.IsCheckedChanged += (_, _) =>
        {
            if (!_ready) return;
            EdCanvas.RightToLeft = ChkRtl.IsChecked == true;
            CutsChanged();
        };
        ChkEnhance.IsCheckedChanged += (_, _) =>
        {
            // Ignored while LoadItem sets the checkbox from saved settings, so only a user toggle
            // marks the item dirty.
            if (!_ready || _loadingUi || _item is null) return;
            _enhanceTouched = true;
            _dirty = true;
            ScheduleEnhance();
        };
        ChkGray.IsCheckedChanged += (_, _) => EnhanceUiChanged();
        foreach (var s in new[] { SIntensity, SFlatten, SGamma, SContrast, SBright, SSharpen, SSat })
            s.PropertyChanged += (_, e) => { if (e.Property == Slider.ValueProperty) EnhanceUiChanged(); };

        BtnExpand.IsCheckedChanged += (_, _) =>
        {
            // _syncExpand suppresses the event when SetExpandedState sets the button, so an
            // outside change does not echo back.
            if (_ready && !_syncExpand)
                ExpandChanged?.Invoke(this, BtnExpand.IsChecked == true);
        };

        // The tunnel phase lets the editor see keys before child controls handle them; releasing
        // Space always clears the held flag on the canvas.
        AddHandler(KeyDownEvent, OnKey, RoutingStrategies.Tunnel);
        AddHandler(KeyUpEvent, (_, e) => { if (e.Key == Key.Space) EdCanvas.SpaceHeld = false; }, RoutingStrategies.Tunnel);

        _ready = true;
    }

    private bool _syncExpand;

    /// <summary>Botão "Expandir/Recolher" do cabeçalho (refletido quando o estado
    /// muda por outro lugar).</summary>
    public event EventHandler<bool>? ExpandChanged;

    public void SetExpandedState(bool on)
    {
        // The flag is raised only for the duration of the assignment, so the BtnExpand handler
        // ignores this change.
        _syncExpand = true;
        BtnExpand.IsChecked = on;
        _syncExpand = false;
    }

    /// <summary>Abre o editor no item atual da seleção.</summary>
    public void Open(QueueItem item, EditTool tool, bool autoOrient, int pdfDpi, int selectedCount, int totalCount)
    {
        _autoOrient = autoOrient;
        _pdfDpi = pdfDpi;
        ScopeSelected.Content = $"Selecionadas ({selectedCount})";
        // Choosing "Selected" only makes sense when more than one item is selected.
        ScopeSelected.IsEnabled = selectedCount > 1;
        ScopeAll.Content = $"Todas ({totalCount})";
        ScopeThis.IsChecked = true;

        // Setting the tab under _loadingUi keeps the tab handler from running ApplyTab before the
        // new item has loaded.
        _loadingUi = true;
        switch (tool)
        {
            case EditTool.View: TabEnhance.IsChecked = true; break;
            case EditTool.Cuts: TabCuts.IsChecked = true; break;
            default: TabCrop.IsChecked = true; break;
        }
        _loadingUi = false;

        // LoadItem is async void, so Open returns while the image is still loading behind the busy
        // overlay.
        IsVisible = true;
        LoadItem(item);
        // Focus is queued on the UI thread at input priority rather than requested right away.
        Dispatcher.UIThread.Post(() => Focus(), DispatcherPriority.Input);
    }

    /// <summary>Fecha sem aplicar nada.</summary>
    public void CloseEditor()
    {
        // Bumping both counters makes any pending load, detection or enhancement result stale.
        _loadVer++;
        _enhVer++;
        _enhTimer.Stop();
        IsVisible = false;
        EdCanvas.Image = null;
        _base = _cropped = null;
        _baseBmp = _croppedBmp = _enhancedBmp = null;
        _item = null;
        _dirty = false;
        Closed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Carrega a imagem do item atual e aplica os ajustes salvos nele.</summary>
    public async void LoadItem(QueueItem item)
    {
        _item = item;
        _dirty = false;
        // Each load gets a new version; every later await checks it before touching editor state.
        int ver = ++_loadVer;

        BtnRestore.IsVisible = item.HasEdits;
        EdCanvas.Crop = CropSpec.Full();
        EdCanvas.VCuts.Clear();
        EdCanvas.HCuts.Clear();
        EdCanvas.Image = null;
        _base = _cropped = null;
        _baseBmp = _croppedBmp = _enhancedBmp = null;
        _croppedKey = null;
        _enhanceTouched = false;

        _loadingUi = true;
        // Options come from the item first, then the app settings, then defaults. The checkbox is
        // on only when the item has its own options.
        SetEnhanceUi(item.Source.Enhance ?? App.Settings.Enhance ?? new EnhanceOptions());
        ChkEnhance.IsChecked = item.Source.Enhance != null;
        ShowAfter.IsChecked = true;
        _loadingUi = false;

        ShowBusy("Carregando imagem…");
        var src = item.Snapshot();
        src.Enhance = null; // imagem base: os ajustes de cor ficam no pipeline de exibição
        // Fields are copied to locals so the worker thread uses the values from when the load
        // began.
        bool orient = _autoOrient;
        int dpi = _pdfDpi;
        try
        {
            var (baseBuf, fw, fh) = await Task.Run(() =>
            {
                var full = ImageEngine.LoadEdited(src, orient, dpi, false);
                var small = ImageEngine.Downscale(full, 2000, 2000);
                // The full-size dimensions are kept so size readouts describe the real output, not
                // the scaled preview.
                return (small, full.W, full.H);
            });
            // A newer load or a close happened during the await; this result belongs to nothing
            // now.
            if (ver != _loadVer) return;
            _base = baseBuf;
            _fullW = fw;
            _fullH = fh;
            _baseBmp = UiImage.ToBitmap(_base.Value);
            HideBusy();
            ApplyTab();
        }
        catch (Exception ex)
        {
            // A failure from a load that has been replaced is dropped without an alert.
            if (ver != _loadVer) return;
            HideBusy();
            Log.Write("Editor: falha ao carregar", ex);
            await Dialog.Alert("Não foi possível abrir a imagem", ex.Message, DialogKind.Error);
            CloseEditor();
        }
    }

    private void ShowBusy(string text)
    {
        BusyText.Text = text;
        Busy.IsVisible = true;
    }

    private void HideBusy() => Busy.IsVisible = false;

    // ---------------- responsivo ----------------

    private void ApplyResponsive()
    {
        double w = Bounds.Width;
        // Layout thresholds by width: for example, at 500 px the back label and restore label are
        // hidden, tab labels stay visible, and the next button reads "Próxima".
        bool compact = w < 560;
        LblBack.IsVisible = !compact;
        BtnExpand.Tag = compact ? "icone" : null;
        bool narrow = w < 440;
        LblTabCrop.IsVisible = LblTabCuts.IsVisible = LblTabEnhance.IsVisible = !narrow;
        LblRestore.IsVisible = w >= 700;
        LblNext.Text = w < 620 ? "Próxima" : "Aplicar e próxima";
        // The options area may take 38% of the height but never less than 120; at a height of 600
        // that is 228.
        OptionsScroll.MaxHeight = Math.Max(120, Bounds.Height * 0.38);
    }

    // ---------------- recorte (cacheado por chave do CropSpec) ----------------

    private void EnsureCropped()
    {
        // The crop key identifies the crop, so returning to a tab with an unchanged crop skips the
        // pixel work. Callers run this only after _base is set.
        string key = EdCanvas.Crop.Key();
        if (_cropped != null && key == _croppedKey) return;
        _cropped = PixelTransforms.ApplyCrop(_base!.Value, EdCanvas.Crop);
        _croppedBmp = UiImage.ToBitmap(_cropped.Value);
        _croppedKey = key;
        // A new crop invalidates the enhanced preview made from the old one.
        _enhancedBmp = null;
    }

    // ---------------- abas ----------------

    private void ApplyTab()
    {
        PanelCrop.IsVisible = TabCrop.IsChecked == true;
        PanelCuts.IsVisible = TabCuts.IsChecked == true;
        PanelEnhance.IsVisible = TabEnhance.IsChecked == true;
        BeforeAfterHost.IsVisible = TabEnhance.IsChecked == true;
        // Before the image has loaded, only panel visibility changes.
        if (_base == null) return;
        if (TabCrop.IsChecked == true)
        {
            EdCanvas.Image = _baseBmp;
            EdCanvas.Tool = EditTool.Crop;
        }
        else if (TabCuts.IsChecked == true)
        {
            EnsureCropped();
            EdCanvas.Image = _croppedBmp;
            EdCanvas.Tool = EditTool.Cuts;
        }
        else
        {
            EnsureCropped();
            EdCanvas.Tool = EditTool.View;
            // The last enhanced bitmap is shown if one exists; otherwise the plain crop stays up
            // until the scheduled render finishes.
            EdCanvas.Image = _enhancedBmp ?? _croppedBmp;
            AutoEnableEnhance();
            ScheduleEnhance();
        }
        UpdateInfo();
    }

    private void UpdateInfo()
    {
        var c = EdCanvas.Crop;
        string cropDesc = c.IsFullImage ? "Imagem inteira (sem recorte)" :
            c.IsAxisRect ? "Recorte retangular" :
            c.Points.Count == 4 ? "Perspectiva (4 cantos livres)" : $"Corte livre ({c.Points.Count} pontos)";
        // A full image uses the stored size directly; Math.Max(1, …) keeps the size calculation
        // away from zero dimensions before a load finishes.
        var (ow, oh) = c.IsFullImage ? (_fullW, _fullH) : PixelOps.CropSize(c, Math.Max(1, _fullW), Math.Max(1, _fullH));
        CropKindText.Text = $"{cropDesc} • resultado ≈ {ow} × {oh} px";

        var pieces = PixelOps.Pieces(EdCanvas.VCuts, EdCanvas.HCuts, EdCanvas.RightToLeft);
        // Cuts within 0.002 of either edge are not counted; for example, VCuts {0.5, 0.999} gives
        // 2 columns.
        int cols = EdCanvas.VCuts.Count(v => v > 0.002 && v < 0.998) + 1;
        int rows = EdCanvas.HCuts.Count(v => v > 0.002 && v < 0.998) + 1;
        CutsInfo.Text = pieces.Count > 1 ? $"Serão geradas {pieces.Count} partes ({cols} × {rows})" : "Sem cortes — a imagem continua inteira";

        if (TabCrop.IsChecked == true) InfoText.Text = $"{cropDesc} • ≈ {ow} × {oh} px";
        else if (TabCuts.IsChecked == true) InfoText.Text = CutsInfo.Text;
        else if (ChkEnhance.IsChecked != true) InfoText.Text = "Texto nítido desligado";
        else InfoText.Text = ShowBefore.IsChecked == true ? "Antes (sem o efeito)" : "Texto nítido — prévia";
    }

    private void CropChanged()
    {
        _dirty = true;
        EdCanvas.Refresh();
        UpdateInfo();
    }

    private async void OnDetect(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_base == null) return;
        var b = _base.Value;
        // The load version is captured so a detection that finishes after a page change can be
        // discarded.
        int ver = _loadVer;
        var spec = await Task.Run(() =>
        {
            var small = ImageEngine.Downscale(b, 900, 900);
            // Luminância simples do BGRA.
            byte[] gray = new byte[small.W * small.H];
            int p = 0;
            // Pixels are BGRA, so offset +2 is red and +0 is blue. Integer weights 299/587/114
            // over 1000 are used; pure red 255 gives 76.
            for (int i = 0; i < gray.Length; i++, p += 4)
                gray[i] = (byte)((small.Px[p + 2] * 299 + small.Px[p + 1] * 587 + small.Px[p] * 114) / 1000);
            return PixelOps.DetectPage(gray, small.W, small.H);
        });
        // Another page was loaded or the editor closed meanwhile: this crop is not theirs.
        if (ver != _loadVer) return;
        EdCanvas.Crop = spec;
        CropChanged();
        // The message reports the result: no border found, an axis-aligned page, or a page with
        // perspective correction.
        MainWindow.Notify(spec.IsFullImage ? "Não encontrei a borda da página — ajuste manualmente."
            : spec.IsAxisRect ? "Página detectada." : "Página detectada com correção de perspectiva.",
            spec.IsFullImage ? DialogKind.Warning : DialogKind.Success);
    }

    private void OnCropReset(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        EdCanvas.Crop = CropSpec.Full();
        CropChanged();
    }

    private void OnCropStraighten(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var pts = EdCanvas.Crop.Points;
        // Replaces the shape with its bounding box; points (0.1,0.2), (0.9,0.15), (0.85,0.8) and
        // (0.12,0.9) become Rect(0.1, 0.15, 0.8, 0.75).
        double l = pts.Min(p => p.X), t = pts.Min(p => p.Y), r = pts.Max(p => p.X), b = pts.Max(p => p.Y);
        EdCanvas.Crop = CropSpec.Rect(l, t, r - l, b - t);
        CropChanged();
    }

    private void OnCropClearPoints(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var c = EdCanvas.Crop;
        // Keeps only the four corner points, in order TL, TR, BR, BL, and marks all four as
        // corners by index.
        EdCanvas.Crop = new CropSpec
        {
            Points = new List<Pt> { c.TL, c.TR, c.BR, c.BL },
            Corners = new[] { 0, 1, 2, 3 },
        };
        CropChanged();
    }
}
