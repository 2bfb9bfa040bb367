/*
 * Renders the preview of the selected queue item and drives the enlarged preview mode. Each render
 * takes a version number on the UI thread, builds its image on a worker behind a gate, and applies
 * the result only if no newer render started meanwhile. BuildPreview keeps the loaded, edited
 * bitmap in _cacheKey/_cacheBitmap and reloads only when an input that affects the pixels changes.
 * Expanding can maximize the window and restores it only if it did so itself; arrow keys and
 * Escape navigate while expanded.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using CyneNia.Core;

namespace CyneNia.Views;

public partial class ProcessView
{
    private async Task RenderPreviewAsync()
    {
        var item = QueueList.SelectedItem as QueueItem;
        // Every call bumps the version; a render whose number is no longer current drops its
        // result.
        var version = ++_previewVersion;

        if (item == null)
        {
            PreviewImage.Source = null;
            PreviewBusy.IsVisible = false;
            PreviewEmpty.IsVisible = true;
            PreviewName.Text = "";
            PreviewInfo.Text = _items.Count == 0 ? "Adicione imagens para ver a prévia." : "Selecione uma imagem da fila.";
            return;
        }

        // Copy everything Avalonia-thread bound before going off-thread
        var src = item.Snapshot();
        // Snapshot and Clone give the worker copies of the item and options, so it never reads
        // bound objects off the UI thread.
        var opts = Options.Clone();
        var index = _items.IndexOf(item);
        var showOriginal = PvOriginal.IsChecked == true;

        PreviewName.Text = $"#{index + 1} • {item.Name}{(item.HasBadge ? "  (" + item.Badge + ")" : "")}";
        PreviewBusy.IsVisible = true;

        try
        {
            var data = await Task.Run(async () =>
            {
                // The gate lets one build run at a time, which also keeps the shared bitmap cache
                // consistent between concurrent renders.
                await _previewGate.WaitAsync();
                try
                {
                    return BuildPreview(src, opts, index, showOriginal);
                }
                finally { _previewGate.Release(); }
            });

            if (version != _previewVersion) return;
            PreviewImage.Source = UiImage.ToBitmap(data.Display);
            PreviewEmpty.IsVisible = false;
            PreviewInfo.Text = data.Info;
        }
        catch (System.Exception ex)
        {
            // Errors from a stale render are ignored so they do not replace a newer preview.
            if (version != _previewVersion) return;
            PreviewImage.Source = null;
            PreviewInfo.Text = "Não foi possível gerar a prévia: " + ex.Message;
            Log.Write("Prévia", ex);
        }
        finally
        {
            // A newer render still running owns the busy indicator, so only the latest one hides
            // it.
            if (version == _previewVersion) PreviewBusy.IsVisible = false;
        }
    }

    private PreviewData BuildPreview(SourceRef src, ProcessOptions o, int index, bool original)
    {
        // Recompute only when something that affects the pixels changed
        var key = $"{src.Path}|{src.Kind}|{src.Index}|{src.Rotation}|{o.AutoOrient}|{(src.Kind == SourceKind.PdfPage ? o.PdfImportDpi : 0)}|{src.EditKey()}";
        if (key != _cacheKey || _cacheBitmap == null)
        {
            // Cleared before loading, so if the load throws the null check forces a reload on the
            // next call.
            _cacheBitmap = null;
            _cacheBitmap = ImageEngine.LoadEdited(src, o.AutoOrient, o.PdfImportDpi, withEnhance: true);
            _cacheKey = key;
        }
        var loaded = _cacheBitmap.Value;

        if (original)
        {
            return new PreviewData
            {
                Display = ImageEngine.Downscale(loaded, 1800, 1800),
                Info = $"Original: {loaded.W} × {loaded.H} px" +
                       (src.Kind == SourceKind.PdfPage ? $" (renderizada a {o.PdfImportDpi} dpi)" : "")
            };
        }

        var result = ImageEngine.Process(src, o, index, preloaded: loaded);
        // usedQ may differ from the requested quality when a size limit forced JPEG quality down.
        var bytes = ImageEngine.EncodeFinal(result, o.Format, o.Quality, o.MaxFileKB, out var usedQ);

        // What you see is what gets saved — JPEG artifacts included
        var display = ImageEngine.DecodeBytes(bytes, 1800, autoOrient: false, frame: 0);

        var format = o.Format switch
        {
            OutputFormat.Png => "PNG",
            OutputFormat.Tiff => "TIFF",
            _ => "JPG"
        };
        var info = $"Saída: {result.Width} × {result.Height} px • {format} • {BatchRunner.FormatBytes(bytes.Length)}";
        if (o.Format == OutputFormat.Jpeg)
            info += usedQ != o.Quality ? $" (qualidade ajustada para {usedQ}%)" : $" (qualidade {usedQ}%)";
        info += $"\nEntrada: {loaded.W} × {loaded.H} px • {o.Dpi} dpi gravado";
        if (o.CaptionEnabled) info += $" • legenda: \"{o.BuildCaption(index)}\"";
        // MaxFileKB 500 means a limit of 512000 bytes; the long multiplication avoids int overflow
        // on large limits.
        if (o.MaxFileKB > 0 && o.Format == OutputFormat.Jpeg && bytes.Length > o.MaxFileKB * 1024L)
            info += "\n⚠ Não coube no limite de tamanho nem com a qualidade mínima — reduza as dimensões.";

        return new PreviewData { Display = display, Info = info };
    }

    private void OnPreviewExpand(object? sender, RoutedEventArgs e)
    {
        if (!_ready || _syncExpand) return;
        SetExpanded(BtnPreviewExpand.IsChecked == true);
    }

    /// <summary>Enlarges the preview or restores it to its normal size.</summary>
    public void SetExpanded(bool on)
    {
        // Expanding is refused during a batch; collapsing is always allowed.
        if (on && IsBusy) return;

        _expanded = on;
        // _syncExpand makes OnPreviewExpand ignore the toggle event raised by setting IsChecked
        // here.
        _syncExpand = true;
        BtnPreviewExpand.IsChecked = on;
        _syncExpand = false;
        Editor.SetExpandedState(on);

        var w = Owner;
        if (w != null)
        {
            if (on && w.WindowState != WindowState.FullScreen && w.WindowState != WindowState.Maximized)
            {
                // Maximizes only a normal window and remembers doing so, so collapsing restores
                // only a window this code maximized.
                _maximizedByExpand = true;
                w.WindowState = WindowState.Maximized;
            }
            else if (!on)
            {
                if (_maximizedByExpand && w.WindowState == WindowState.Maximized)
                    w.WindowState = WindowState.Normal;
                _maximizedByExpand = false;
            }
        }

        ApplyLayout();
        SchedulePreview();
        // The queue that held the focus is hidden now; the keys (←/→, Esc) must still reach this view.
        if (on) BtnPreviewExpand.Focus();

        // Expanding with nothing selected picks the first image, so the enlarged view has
        // something to show.
        if (on && QueueList.SelectedItem == null && _items.Count > 0)
            QueueList.SelectedIndex = 0;
    }

    private void UpdateExpandedPos()
    {
        var i = QueueList.SelectedIndex;
        // Shows a 1-based position; no selection shows 0 and an empty queue shows "0 / 0".
        ExpandedPos.Text = _items.Count == 0 ? "0 / 0" : $"{(i < 0 ? 0 : i + 1)} / {_items.Count}";
    }

    /// <summary>Moves through the queue from the enlarged preview.</summary>
    private void StepImage(int delta)
    {
        if (_items.Count == 0) return;
        var i = QueueList.SelectedIndex;
        // With no selection it jumps to the first image; otherwise it clamps without wrapping, so
        // +1 at the last of 5 items stays on index 4.
        i = i < 0 ? 0 : System.Math.Clamp(i + delta, 0, _items.Count - 1);
        QueueList.SelectedItems!.Clear();
        QueueList.SelectedIndex = i;
        QueueList.ScrollIntoView(i);
        UpdateExpandedPos();
    }

    private void OnPrevImage(object? sender, RoutedEventArgs e) => StepImage(-1);
    private void OnNextImage(object? sender, RoutedEventArgs e) => StepImage(1);

    private void OnViewKey(object? sender, KeyEventArgs e)
    {
        if (!IsVisible) return;

        // F11 toggles expansion whether or not the preview is already expanded.
        if (e.Key == Key.F11) { SetExpanded(!_expanded); e.Handled = true; return; }

        // The other keys act only in expanded mode and leave the editor its own handling while it
        // is open.
        if (!_expanded || Editor.IsOpen) return;
        // typing in a field must not hijack navigation
        if (e.Source is TextBox) return;

        switch (e.Key)
        {
            case Key.Escape: SetExpanded(false); e.Handled = true; break;
            case Key.Left: StepImage(-1); e.Handled = true; break;
            case Key.Right: StepImage(1); e.Handled = true; break;
        }
    }
}
