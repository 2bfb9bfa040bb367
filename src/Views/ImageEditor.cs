/*
 * Handles the editor's cut lines, the "texto nítido" enhancement controls and preview, zoom, and
 * the output handed back to the page. Cut positions live in EdCanvas.VCuts and EdCanvas.HCuts as
 * fractions of the image width and height; each cut handler rewrites them and then calls
 * CutsChanged. A slider change goes through EnhanceUiChanged to ScheduleEnhance, which restarts
 * _enhTimer. RenderEnhanceAsync runs PixelOps.Enhance off the UI thread behind the Work semaphore,
 * and the _enhVer counter discards results that arrive late. The apply handlers build an
 * EditResult and pass it to Commit, which can answer with the next item to load.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CyneNia.Core;

namespace CyneNia.Views;

/// <summary>Editor com abas: Recortar, Cortes e Texto nítido.</summary>
public partial class ImageEditor : UserControl
{
    /// <summary>
    /// Static with one slot, so it is shared by every ImageEditor and only one PixelOps.Enhance
    /// call runs at a time in the process.
    /// </summary>
    private static readonly SemaphoreSlim Work = new(1, 1);

    // ---------- CORTES ----------

    /// <summary>Marca alterações e atualiza a tela após mexer nas linhas.</summary>
    private void CutsChanged()
    {
        _dirty = true;
        EdCanvas.Refresh();
        UpdateInfo();
    }

    private void OnHalfVertical(object? sender, RoutedEventArgs e)
    {
        EdCanvas.VCuts.Clear();
        EdCanvas.VCuts.Add(0.5);
        CutsChanged();
    }

    private void OnHalfHorizontal(object? sender, RoutedEventArgs e)
    {
        EdCanvas.HCuts.Clear();
        EdCanvas.HCuts.Add(0.5);
        CutsChanged();
    }

    private void OnDistribute(object? sender, RoutedEventArgs e)
    {
        // Keeps how many lines each axis has but spaces them evenly. For example, 3 vertical cuts
        // become 0.25, 0.5 and 0.75. An axis with no cuts stays empty.
        int v = EdCanvas.VCuts.Count;
        int h = EdCanvas.HCuts.Count;
        EdCanvas.VCuts.Clear();
        EdCanvas.HCuts.Clear();
        for (int i = 1; i <= v; i++)
            EdCanvas.VCuts.Add(i / (double)(v + 1));
        for (int i = 1; i <= h; i++)
            EdCanvas.HCuts.Add(i / (double)(h + 1));
        CutsChanged();
    }

    private void OnClearCuts(object? sender, RoutedEventArgs e)
    {
        EdCanvas.VCuts.Clear();
        EdCanvas.HCuts.Clear();
        CutsChanged();
    }

    private void OnApplyGrid(object? sender, RoutedEventArgs e)
    {
        // Text that is not a number parses to 0, and the clamp then raises it to 1, which means no
        // cuts on that axis. Values above 20 are capped at 20. For example, 3 columns give VCuts
        // of 1/3 and 2/3.
        int cols = int.TryParse(GridCols.Text, out var c) ? c : 0;
        int rows = int.TryParse(GridRows.Text, out var r) ? r : 0;
        cols = Math.Clamp(cols, 1, 20);
        rows = Math.Clamp(rows, 1, 20);
        EdCanvas.VCuts.Clear();
        EdCanvas.HCuts.Clear();
        for (int i = 1; i < cols; i++)
            EdCanvas.VCuts.Add(i / (double)cols);
        for (int i = 1; i < rows; i++)
            EdCanvas.HCuts.Add(i / (double)rows);
        CutsChanged();
    }

    // ---------- TEXTO NÍTIDO ----------

    private void SetEnhanceUi(EnhanceOptions o)
    {
        // Intensity, Flatten and Saturation are stored as fractions but shown as percentages on
        // the sliders, so 0.35 shows as 35. ReadEnhanceUi divides them back by 100.
        SIntensity.Value = Math.Round(o.Intensity * 100.0);
        SBright.Value = o.Brightness;
        SContrast.Value = o.Contrast;
        SGamma.Value = o.Gamma;
        SSharpen.Value = o.Sharpen;
        SFlatten.Value = Math.Round(o.Flatten * 100.0);
        SSat.Value = Math.Round(o.Saturation * 100.0);
        ChkGray.IsChecked = o.Grayscale;
    }

    /// <summary>
    /// Values that the options hold as integers are rounded to the nearest whole number, and Gamma
    /// is rounded to two decimals.
    /// </summary>
    private EnhanceOptions ReadEnhanceUi() => new()
    {
        Intensity = SIntensity.Value / 100.0,
        Brightness = (int)Math.Round(SBright.Value),
        Contrast = (int)Math.Round(SContrast.Value),
        Gamma = Math.Round(SGamma.Value, 2),
        Sharpen = (int)Math.Round(SSharpen.Value),
        Flatten = SFlatten.Value / 100.0,
        Saturation = SSat.Value / 100.0,
        Grayscale = ChkGray.IsChecked == true
    };

    private void AutoEnableEnhance()
    {
        // Turns enhancement on automatically only when the user has not chosen a state. The
        // _loadingUi flag marks the change as programmatic, so the checkbox's handler ignores it.
        if (_item == null || _enhanceTouched || ChkEnhance.IsChecked == true) return;
        _loadingUi = true;
        ChkEnhance.IsChecked = true;
        _loadingUi = false;
    }

    // ---------- ZOOM ----------

    private void OnZoomIn(object? sender, RoutedEventArgs e) => EdCanvas.ZoomIn();
    private void OnZoomOut(object? sender, RoutedEventArgs e) => EdCanvas.ZoomOut();
    private void OnZoomFit(object? sender, RoutedEventArgs e) => EdCanvas.ZoomFit();

    private void UpdateZoomUi()
    {
        double z = EdCanvas.Zoom;
        // Anything up to 1x, with a small margin for floating-point error, counts as fitted. For
        // example, a zoom of 2.5 reads "250%". Zoom out is disabled at fit, and zoom in is
        // disabled from just under 8x.
        ZoomText.Text = z <= 1.0001 ? "Ajustado" : $"{z * 100:0}%";
        BtnZoomOut.IsEnabled = z > 1.0001;
        BtnZoomIn.IsEnabled = z < 7.999;
    }

    private void EnhanceUiChanged()
    {
        // Changes are ignored before the control is ready and while the UI is being filled in
        // code, so loading values does not mark the editor as dirty. Moving any setting also ticks
        // the enhancement checkbox, under _loadingUi so the checkbox's own handler ignores that
        // change.
        if (!_ready || _loadingUi || _item == null) return;
        _dirty = true;
        if (ChkEnhance.IsChecked != true)
        {
            _loadingUi = true;
            ChkEnhance.IsChecked = true;
            _loadingUi = false;
        }
        ScheduleEnhance();
    }

    private void OnEnhanceDefaults(object? sender, RoutedEventArgs e)
    {
        // The sliders are reset under _loadingUi so each slider does not react on its own. The
        // single EnhanceUiChanged call then marks the editor dirty and schedules one render.
        _loadingUi = true;
        SetEnhanceUi(new EnhanceOptions());
        _loadingUi = false;
        EnhanceUiChanged();
    }

    // --------------- PRÉVIA DO TEXTO NÍTIDO ---------------

    private void ScheduleEnhance()
    {
        // Only schedules while the enhancement tab is selected. Stopping and then starting the
        // timer restarts its delay, so a burst of slider moves leads to one restart after the last
        // move.
        if (TabEnhance.IsChecked != true) return;
        _enhTimer.Stop();
        _enhTimer.Start();
    }

    private async Task RenderEnhanceAsync()
    {
        if (_base == null || TabEnhance.IsChecked != true) return;
        EnsureCropped();
        // Each call takes a new version number. A render that finishes after a newer call has
        // begun sees that ver no longer matches _enhVer and drops its result, so a slow old render
        // cannot replace a newer preview.
        int ver = ++_enhVer;

        if (ChkEnhance.IsChecked != true || ShowBefore.IsChecked == true)
        {
            EdCanvas.Image = _croppedBmp;    // antes: sem texto nítido
            HideBusy();                      // an overtaken render no longer hides it
            UpdateInfo();
            return;
        }

        // The cropped buffer and the options are captured on the UI thread before Task.Run, so the
        // background work does not touch the controls. The ! relies on EnsureCropped having filled
        // _cropped.
        Buf cr = _cropped!.Value;
        EnhanceOptions eo = ReadEnhanceUi();
        // The finally block hides this overlay only when ver still matches _enhVer, so an
        // overtaken render leaves it visible while the newer render works.
        ShowBusy("Aplicando texto nítido…");
        try
        {
            // Work on a large image runs off the UI thread (Task.Run).
            var enh = await Task.Run(async () =>
            {
                await Work.WaitAsync();
                try { return new Buf(PixelOps.Enhance(cr, eo), cr.W, cr.H); }
                finally { Work.Release(); }
            });
            if (ver != _enhVer) return;      // dropped if it changed meanwhile
            _enhancedBmp = UiImage.ToBitmap(enh);
            EdCanvas.Image = _enhancedBmp;
        }
        catch (Exception ex)
        {
            Log.Write("Prévia do texto nítido", ex);
            MainWindow.Notify("Falha na prévia do texto nítido: " + ex.Message, DialogKind.Error);
        }
        finally { if (ver == _enhVer) HideBusy(); UpdateInfo(); }
    }

    // ---------------- SAÍDA ----------------

    private EditResult BuildResult(bool next)
    {
        // The crop is cloned and the cut lists are copied, so loading the next item into the
        // canvas does not change a result that has already been handed to Commit. The scope checks
        // All first, then Selected, and otherwise falls back to ThisImage.
        var r = new EditResult
        {
            Crop = EdCanvas.Crop.Clone(),
            VCuts = EdCanvas.VCuts.ToList(),
            HCuts = EdCanvas.HCuts.ToList(),
            RightToLeft = EdCanvas.RightToLeft,
            EnhanceEnabled = ChkEnhance.IsChecked == true,
            Enhance = ReadEnhanceUi(),
            Scope = ScopeAll.IsChecked == true ? EnhanceScope.All
                  : ScopeSelected.IsChecked == true ? EnhanceScope.Selected
                  : EnhanceScope.ThisImage,
            Next = next
        };
        // Applied enhancement options become the saved defaults. They are cloned so the settings
        // and the result do not share one instance.
        if (r.EnhanceEnabled) { App.Settings.Enhance = r.Enhance.Clone(); App.Settings.Save(); }
        return r;
    }

    private void OnApply(object? sender, RoutedEventArgs e)
    {
        if (_base == null || _item == null) return;
        Commit?.Invoke(_item, BuildResult(false));
        CloseEditor();
    }

    private void OnApplyNext(object? sender, RoutedEventArgs e)
    {
        if (_base == null || _item == null) return;
        // A null answer closes the editor. That happens when the page returns no next item, and
        // also when Commit has no subscriber.
        var next = Commit?.Invoke(_item, BuildResult(true));
        if (next == null) // acabou a fila: fecha o editor
        {
            MainWindow.Notify("Essa era a última imagem da fila.", DialogKind.Info);
            CloseEditor();
            return;
        }
        ScopeThis.IsChecked = true; // o escopo volta para "esta imagem" na próxima
        LoadItem(next);
    }

    private async void OnRestoreOriginal(object? sender, RoutedEventArgs e)
    {
        if (_item == null) return;
        if (!await Dialog.Confirm("Restaurar original",
                "Remover todos os recortes e o texto nítido desta imagem?", "Restaurar", "Cancelar",
                DialogKind.Warning)) return;
        // Holds the item in a local so the same item is reloaded after the reset. The reset result
        // keeps every default field and sets only Reset.
        var item = _item;
        Commit?.Invoke(item, new EditResult { Reset = true });
        LoadItem(item);
    }

    /// <summary>Confirma antes de descartar alterações não aplicadas (cancelar, parar processamento, fechar…).</summary>
    public async Task<bool> ConfirmDiscard()
    {
        // With no unapplied changes there is no dialog, and discarding is allowed at once.
        if (!_dirty) return true;
        return await Dialog.Confirm("Descartar alterações?",
            "As alterações feitas no editor ainda não foram aplicadas.",
            "Descartar", "Continuar editando", DialogKind.Warning);
    }

    private async void OnCancel(object? sender, RoutedEventArgs e)
    {
        if (!await ConfirmDiscard()) return;
        CloseEditor();
    }

    private void OnKey(object? sender, KeyEventArgs e)
    {
        // Shortcuts do nothing while the editor is closed or a dialog is showing, so keys never
        // act behind a dialog. Meta counts as Ctrl.
        if (!IsOpen || MainWindow.Instance?.DialogLayer.IsVisible == true) return;
        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        if (ctrl && (e.Key == Key.OemPlus || e.Key == Key.Add)) { EdCanvas.ZoomIn(); e.Handled = true; return; }
        if (ctrl && (e.Key == Key.OemMinus || e.Key == Key.Subtract)) { EdCanvas.ZoomOut(); e.Handled = true; return; }
        if (ctrl && (e.Key == Key.D0 || e.Key == Key.NumPad0)) { EdCanvas.ZoomFit(); e.Handled = true; return; }
        // Barra de espaço: arrastar a imagem com o mouse.
        if (e.Key == Key.Space && e.Source is not TextBox)
        { EdCanvas.SpaceHeld = true; e.Handled = true; return; }
        // Escape goes through OnCancel, so it still asks before discarding changes. The null
        // arguments are never read by these handlers.
        if (e.Key == Key.Escape) { OnCancel(null, null!); e.Handled = true; return; }
        if (e.Key == Key.Enter && ctrl) { OnApply(null, null!); e.Handled = true; }
    }
}

/// <summary>Which queue items the "texto nítido" choice goes to (None: no scope given, as in a reset).</summary>
public enum EnhanceScope { None, ThisImage, Selected, All }

/// <summary>What the editor hands to the page when it applies (or resets) an item.</summary>
public sealed class EditResult
{
    /// <summary>
    /// The defaults describe an item with no edits: full crop, no cuts and default enhancement
    /// options. The reset result relies on these, and Scope defaults to None.
    /// </summary>
    public CropSpec Crop { get; set; } = CropSpec.Full();
    public List<double> VCuts { get; set; } = new();
    public List<double> HCuts { get; set; } = new();
    public bool RightToLeft { get; set; }
    public bool EnhanceEnabled { get; set; }
    public EnhanceOptions Enhance { get; set; } = new();
    public EnhanceScope Scope { get; set; }
    /// <summary>"Aplicar e próxima": the page answers with the next item.</summary>
    public bool Next { get; set; }
    /// <summary>"Restaurar original": drop every edit of the item.</summary>
    public bool Reset { get; set; }
}
