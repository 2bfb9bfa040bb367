/*
 * Handles the editing side of the image queue: opening the editor or the collage tool on the
 * current selection, writing their results back into the queue, undoing or resetting edits, the
 * output settings and folder, and running the batch. The selection captured when the editor opens
 * is kept in _selectedAtOpen and reused when the editor commits, so an enhancement's scope follows
 * what was selected at that moment. Edits live on each item's Source as a list of geometry steps
 * plus one optional enhancement. Each change is followed by EditsChanged, a thumbnail reload and a
 * scheduled preview. While a batch runs, IsBusy blocks the editor, collage and processing entry
 * points, and _cts carries the cancellation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CyneNia.Core;

namespace CyneNia.Views;

public partial class ProcessView
{
    private void OnEditCrop(object? sender, RoutedEventArgs e) => OpenEditorForSelection(EditTool.Crop);
    private void OnEditCuts(object? sender, RoutedEventArgs e) => OpenEditorForSelection(EditTool.Cuts);
    private void OnEditEnhance(object? sender, RoutedEventArgs e) => OpenEditorForSelection(EditTool.View);

    private void OpenEditorForSelection(EditTool tool)
    {
        // Falls back to the first queue entry when nothing is selected, so the toolbar buttons
        // work on a fresh queue.
        var current = QueueList.SelectedItem as QueueItem ?? _items.FirstOrDefault();

        if (current == null)
        {
            MainWindow.Notify("Adicione imagens à fila primeiro.", DialogKind.Info);
            return;
        }
        OpenEditor(current, tool);
    }

    private async void OpenEditor(QueueItem it, EditTool tool)
    {
        if (IsBusy) return;

        // Reopening on the same item skips the prompt; switching to a different item asks before
        // pending editor changes are thrown away.
        if (Editor.IsOpen && !ReferenceEquals(Editor.Item, it) && !await Editor.ConfirmDiscard())
            return;

        // Captures the selection for CommitEdit's Selected scope. If the item being opened is not
        // part of that selection, the scope shrinks to just that item.
        _selectedAtOpen = Selected();
        if (!_selectedAtOpen.Contains(it)) _selectedAtOpen = new List<QueueItem> { it };

        _selectingFromCode = true;
        // The selection is replaced only when the item is outside it, so an existing
        // multi-selection survives opening the editor on one of its members.
        if (!QueueList.SelectedItems!.Contains(it))
        {
            QueueList.SelectedItems.Clear();
            QueueList.SelectedItem = it;
        }
        _selectingFromCode = false;

        // Outside the wide layout the preview switch is turned on before the editor opens.
        if (_layout != LayoutMode.Wide)
            SwPreview.IsChecked = true;

        Editor.Open(it, tool, Options.AutoOrient, Options.PdfImportDpi,
            selectedCount: _selectedAtOpen.Count, totalCount: _items.Count);
        ApplyLayout();
    }

    // -- Join images --------------------------------------------------------

    private async void OnCollage(object? sender, RoutedEventArgs e)
    {
        if (IsBusy || Collage.IsOpen) return;

        var sel = Selected();
        // With fewer than two selected, the user is offered the whole queue instead, as long as
        // the queue itself holds at least two images.
        if (sel.Count < 2)
        {
            if (_items.Count < 2)
            {
                MainWindow.Notify("Adicione pelo menos 2 imagens para juntar.", DialogKind.Info);
                return;
            }
            var how = OperatingSystem.IsMacOS() ? "⌘+clique" : "Ctrl+clique";
            if (!await Dialog.Confirm("Juntar imagens",
                $"Selecione 2 ou mais imagens na fila ({how} ou Shift+clique) para juntar só elas.\n\n" +
                $"Deseja juntar todas as {_items.Count} imagens da fila?",
                "Juntar todas", "Cancelar")) return;
            sel = _items.ToList();
        }
        // Caps a collage at 60 sources, checked after the whole-queue fallback so that path is
        // capped too.
        if (sel.Count > 60)
        {
            await Dialog.Alert("Muitas imagens", "Dá para juntar até 60 imagens por vez.", DialogKind.Warning);
            return;
        }

        // An open editor is closed only after the user agrees to discard its changes; declining
        // cancels the collage.
        if (Editor.IsOpen)
        {
            if (!await Editor.ConfirmDiscard()) return;
            Editor.CloseEditor();
        }
        if (_expanded) SetExpanded(false);

        Collage.Open(sel, Options.AutoOrient, Options.PdfImportDpi);
    }

    private void OnCollageCreated(string path, List<QueueItem> sources, bool replace)
    {
        // The collage goes where the earliest source sat; for sources at 3 and 5 it lands at 3. If
        // no source is still queued, DefaultIfEmpty yields Count and the collage is appended.
        var firstPos = sources.Select(s => _items.IndexOf(s)).Where(i => i >= 0).DefaultIfEmpty(_items.Count).Min();
        var modified = System.DateTime.Now;
        // If the file's timestamp cannot be read, the current time set above stays.
        try { modified = File.GetLastWriteTime(path); }
        catch { }

        var item = new QueueItem
        {
            Source = new SourceRef { Path = path, Kind = SourceKind.Image },
            Name = Path.GetFileName(path),
            Badge = $"Colagem · {sources.Count}",
            Modified = modified
        };

        _selectingFromCode = true;
        try
        {
            // Removing the originals shrinks the list, so the insert position is clamped to the
            // new Count before inserting.
            if (replace) foreach (var s in sources) _items.Remove(s);
            _items.Insert(System.Math.Clamp(firstPos, 0, _items.Count), item);
            Renumber();

            QueueList.SelectedItems!.Clear();
            QueueList.SelectedItem = item;
            QueueList.ScrollIntoView(item);
        }
        finally { _selectingFromCode = false; }

        LoadThumb(item);
        SchedulePreview();
        MainWindow.Notify(replace
            ? $"{sources.Count} imagens juntadas numa só (as originais saíram da fila)."
            : $"{sources.Count} imagens juntadas numa só — a colagem entrou na fila.",
            DialogKind.Success);
    }

    /// <summary>
    /// The Commit delegate reads the _selectedAtOpen field at commit time, not at hook time, so it
    /// always sees the selection from the latest OpenEditor or Next step.
    /// </summary>
    private void HookEditor()
    {
        Collage.Created += OnCollageCreated;
        Collage.Closed += (_, _) => { ApplyLayout(); SchedulePreview(); };
        Editor.Commit = (item, r) => CommitEdit(item, r, _selectedAtOpen);
        Editor.Closed += (_, _) => { ApplyLayout(); SchedulePreview(); };
        Editor.ExpandChanged += (_, on) => SetExpanded(on);
    }

    // -- Apply changes (called by ImageEditor) ------------------------------

    private QueueItem? CommitEdit(QueueItem item, EditResult r, List<QueueItem> selectedAtOpen)
    {
        // Returns null when the item has left the queue while the editor was open, so nothing is
        // applied.
        var idx = _items.IndexOf(item);
        if (idx < 0) return null;

        // Reset clears geometry and enhancement for this item only and skips the crop, scope and
        // cut handling below.
        if (r.Reset)
        {
            item.Source.Steps.Clear();
            item.Source.Enhance = null;
            item.EditsChanged();
            LoadThumb(item);
            SchedulePreview();
            return item;
        }

        // Geometry — one source can fan out into several queue entries when cut
        if (r.Crop is { IsValid: true, IsFullImage: false })
            item.Source.Steps.Add(r.Crop.Clone());

        // A disabled enhancement becomes null, so applying it with a scope clears the enhancement
        // on every target.
        var enh = r.EnhanceEnabled ? r.Enhance : null;
        // Selected keeps only the open-time selection still in the queue and always includes the
        // edited item once; any other scope, including None, touches only the edited item.
        IEnumerable<QueueItem> enhTargets = r.Scope switch
        {
            EnhanceScope.Selected => selectedAtOpen.Where(_items.Contains).Append(item).Distinct().ToList(),
            EnhanceScope.All => _items.ToList(),
            _ => [item]
        };
        foreach (var target in enhTargets)
        {
            // Each target gets its own clone, so later changes to one item's enhancement do not
            // affect the others.
            target.Source.Enhance = enh?.Clone();
            // The edited item is refreshed further down together with its cut parts, so it is
            // skipped here.
            if (!ReferenceEquals(target, item))
            {
                target.EditsChanged();
                LoadThumb(target);
            }
        }

        var parts = new List<QueueItem> { item };
        // With no cuts Pieces is expected to give one piece and the item stays as is; two or more
        // pieces replace it.
        var pieces = PixelOps.Pieces(r.VCuts, r.HCuts, r.RightToLeft);
        if (pieces.Count > 1)
        {
            parts = pieces.Select((p, k) =>
            {
                // Each part clones the whole source, including earlier steps and the enhancement,
                // then appends its own rectangle as the last step.
                var src = item.Source.Clone();
                src.Steps.Add(CropSpec.Rect(p.Item1, p.Item2, p.Item3, p.Item4));
                return new QueueItem
                {
                    Source = src,
                    Name = item.Name,
                    Badge = (item.HasBadge ? item.Badge + " · " : "") + $"Parte {k + 1}/{pieces.Count}",
                    Modified = item.Modified
                };
            }).ToList();

            _selectingFromCode = true;
            try
            {
                // The parts take the original's slot in order; an item at 2 cut into 3 parts fills
                // slots 2, 3 and 4.
                _items.RemoveAt(idx);
                for (var k = 0; k < parts.Count; k++) _items.Insert(idx + k, parts[k]);
            }
            finally { _selectingFromCode = false; }
        }

        foreach (var it in parts) { it.EditsChanged(); LoadThumb(it); }
        Renumber();

        // The entry after the last part is the next to edit; in the example above that is slot 5.
        // Without Next, or at the queue's end, the first part is selected.
        var next = idx + parts.Count;
        var nextItem = r.Next && next < _items.Count ? _items[next] : null;
        var select = nextItem ?? parts[0];

        _selectingFromCode = true;
        QueueList.SelectedItems!.Clear();
        QueueList.SelectedItem = select;
        QueueList.ScrollIntoView(select);
        _selectingFromCode = false;

        // Advancing makes the next item the new open-time selection, so a Selected scope on the
        // following commit does not reach back to earlier items.
        if (nextItem != null)
            _selectedAtOpen = new List<QueueItem> { nextItem };

        SchedulePreview();

        var msg = pieces.Count > 1 ? $"Imagem dividida em {pieces.Count} partes." : "Edição aplicada.";
        // The enhancement count is reported only when a scope was used and an enhancement was
        // actually applied.
        if (r.Scope != EnhanceScope.None && enh != null)
            msg += $" Texto nítido aplicado em {enhTargets.Count()} imagem(ns).";
        MainWindow.Notify(msg, DialogKind.Success);
        return nextItem;
    }

    private void OnUndoStep(object? sender, RoutedEventArgs e)
    {
        var touched = 0;
        foreach (var it in Selected())
        {
            // Undo pops the newest geometry step first; only once none remain does it drop the
            // enhancement, and items with neither are skipped uncounted.
            if (it.Source.Steps.Count > 0) it.Source.Steps.RemoveAt(it.Source.Steps.Count - 1);
            else if (it.Source.Enhance != null) it.Source.Enhance = null;
            else continue;
            touched++;
            it.EditsChanged();
            LoadThumb(it);
        }
        // Nothing is refreshed or announced when no selected item had an edit to undo.
        if (touched > 0) { SchedulePreview(); MainWindow.Notify($"Última edição desfeita em {touched} imagem(ns).", DialogKind.Info); }
    }

    private void OnResetEdits(object? sender, RoutedEventArgs e)
    {
        // Only selected items that report edits are reset, and the count in the message covers
        // just those.
        var targets = Selected().Where(i => i.HasEdits).ToList();
        if (targets.Count == 0) return;
        foreach (var it in targets)
        {
            it.Source.Steps.Clear();
            it.Source.Enhance = null;
            it.EditsChanged();
            LoadThumb(it);
        }
        SchedulePreview();
        MainWindow.Notify($"{targets.Count} imagem(ns) restaurada(s) ao original.", DialogKind.Info);
    }

    // -- Output settings (binding target) -----------------------------------

    private void OnPreset(object? sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes raised before the view is ready.
        if (!_ready) return;
        if (sender is ComboBox c && c.SelectedItem is ComboBoxItem it && it.Tag is string tag)
        {
            // The tag holds width and height split at 'x'; "1920x1080" sets Width 1920 and Height
            // 1080.
            var part = tag.Split('x');
            Options.Width = int.Parse(part[0]);
            Options.Height = int.Parse(part[1]);
            // The combo is set back to its first entry at background priority, after this
            // selection change completes, so the same preset can be picked again.
            Dispatcher.UIThread.Post(() => PresetCombo.SelectedIndex = 0, DispatcherPriority.Background);
        }
    }

    private void OnSwapDims(object? sender, RoutedEventArgs e) =>
        (Options.Width, Options.Height) = (Options.Height, Options.Width);

    private void OnBgSwatch(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.Tag is string hex) Options.BackgroundColor = hex;
    }

    private async void OnResetOptions(object? sender, RoutedEventArgs e)
    {
        if (!await Dialog.Confirm("Restaurar padrões",
            "Voltar todas as configurações desta tela para o padrão?", "Restaurar", "Cancelar")) return;
        // Detaches the option handler from the old options object before it is replaced; the font
        // family is carried into the fresh defaults.
        Options.PropertyChanged -= OnOptionChanged;
        var fresh = new ProcessOptions { FontFamily = Options.FontFamily };
        App.Settings.Process = fresh;
        AttachOptions(fresh);
        App.Settings.Save();
    }

    private void UpdateNameExample()
    {
        if (NameExample == null) return;
        var o = Options;
        var first = _items.FirstOrDefault();
        // With an empty queue a placeholder image path is used, so the example name still shows.
        var src = first?.Source ?? new SourceRef { Path = "foto.jpg", Kind = SourceKind.Image };
        var ext = ImageEngine.Extension(o.Format);

        var name = BatchRunner.BuildName(o.NamePattern, o, src, 0, System.DateTime.Now) + ext;
        // A second example with index 1 is added only when the queue has at least two items,
        // showing how the pattern varies by position.
        var second = _items.Count > 1
            ? ", " + BatchRunner.BuildName(o.NamePattern, o, _items[1].Source, 1, System.DateTime.Now) + ext + "…"
            : "";
        NameExample.Text = $"Ex.: {name}{second}";
    }

    // -- Output folder ------------------------------------------------------

    public void UpdateOutputFolder() => OutputFolderText.Text = App.Settings.EffectiveOutputRoot;

    private async void OnChooseOutput(object? sender, RoutedEventArgs e)
    {
        var provider = Owner?.StorageProvider;
        if (provider == null) return;

        // Takes the first chosen folder that has a local path; cancelling or picking a non-local
        // folder leaves picked null and nothing changes.
        var picked = (await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Pasta onde os lotes serão salvos"
        })).Select(f => f.TryGetLocalPath()).FirstOrDefault(p => p != null);

        if (picked == null) return;

        App.Settings.OutputRoot = picked;
        App.Settings.Save();
        UpdateOutputFolder();
        // The PDF page shows the same output root, so its label is refreshed as well.
        MainWindow.Instance?.PdfPage.UpdateOutputFolder();
    }

    private void OnOpenOutput(object? sender, RoutedEventArgs e)
    {
        // The folder is created first so the shell is not asked to open a path that does not exist
        // yet.
        Directory.CreateDirectory(App.Settings.EffectiveOutputRoot);
        Shell.Open(App.Settings.EffectiveOutputRoot);
    }

    private void OnResetOutput(object? sender, RoutedEventArgs e)
    {
        // An empty OutputRoot leaves EffectiveOutputRoot to decide the folder shown and used.
        App.Settings.OutputRoot = "";
        App.Settings.Save();
        UpdateOutputFolder();
        MainWindow.Instance?.PdfPage.UpdateOutputFolder();
    }

    // -- Process ------------------------------------------------------------

    private void UpdateState()
    {
        var n = _items.Count;
        CountText.Text = n.ToString();
        EmptyState.IsVisible = n == 0;
        BtnProcess.IsEnabled = n > 0 && !IsBusy;
        BtnProcessText.Text = n == 0 ? "Processar imagens" : $"Processar {n} {(n == 1 ? "imagem" : "imagens")}";
        // Status is left alone while busy so the batch progress text is not overwritten.
        if (!IsBusy) StatusText.Text = n == 0 ? "Pronto. Adicione imagens para começar." : $"{n} {(n == 1 ? "imagem" : "imagens")} na fila.";
        UpdateNameExample();
    }

    /// <summary>
    /// Locks the queue, settings and edit toolbar during a batch and shows cancel and progress;
    /// UpdateState then refreshes the process button from IsBusy.
    /// </summary>
    private void SetBusy(bool busy)
    {
        IsBusy = busy;
        QueueCard.IsEnabled = !busy;
        SettingsScroll.IsEnabled = !busy;
        EditToolbar.IsEnabled = !busy;
        BtnCancel.IsVisible = busy;
        Progress.IsVisible = busy;
        if (busy) Progress.Value = 0;
        UpdateState();
    }

    private async void OnProcess(object? sender, RoutedEventArgs e)
    {
        if (_items.Count == 0 || IsBusy) return;
        if (Editor.IsOpen)
        {
            if (!await Editor.ConfirmDiscard()) return;
            Editor.CloseEditor();
        }

        var o = Options;
        // A caption needs either text or sequential numbering; otherwise the batch is refused
        // before anything starts.
        if (o.CaptionEnabled && string.IsNullOrWhiteSpace(o.CaptionText) && !o.CaptionNumbering)
        {
            await Dialog.Alert("Legenda vazia", "Informe um texto ou ative a numeração sequencial.", DialogKind.Warning);
            return;
        }

        // Snapshot bound objects on the UI thread
        var snapshot = _items.Select(i => i.Snapshot()).ToList();

        // A new token source per run; it is disposed and nulled in finally, so a Cancel click
        // after the run does nothing.
        _cts = new CancellationTokenSource();
        SetBusy(true);
        StatusText.Text = "Processando…";

        // Progress<T> posts to the context it was created on, here the UI thread, so the handler
        // may touch controls. Done 3 of 12 gives 0.25; a zero total shows 0 instead of dividing by
        // zero.
        var progress = new Progress<BatchProgress>(p =>
        {
            Progress.Value = p.Total > 0 ? p.Done / (double)p.Total : 0;
            StatusText.Text = $"{p.Done} de {p.Total} • {p.Message}";
        });

        try
        {
            // Settings are saved before the run so the options used for this batch are on disk.
            App.Settings.Save();

            var summary = await BatchRunner.RunImagesAsync(
                snapshot, o,
                App.Settings.EffectiveOutputRoot,
                progress, _cts.Token);

            Results.Show(summary);

            // Cancel is checked before errors, so a cancelled run with failures is reported only
            // as cancelled; the output folder opens only on a clean run.
            if (summary.Canceled)
                MainWindow.Notify("Processamento cancelado.", DialogKind.Warning);
            else if (summary.Errors > 0)
                MainWindow.Notify($"Concluído com {summary.Errors} falha(s).", DialogKind.Warning);
            else
            {
                MainWindow.Notify($"{summary.Items.Count} imagem(ns) processada(s) em {summary.Elapsed.TotalSeconds:0.0} s.", DialogKind.Success);
                if (o.OpenFolderWhenDone) Shell.Open(summary.Folder);
            }
        }
        catch (System.Exception ex)
        {
            Log.Write("Falha no lote", ex);
            await Dialog.Alert("Falha no processamento", ex.Message, DialogKind.Error);
        }
        finally
        {
            _cts.Dispose();
            _cts = null;
            SetBusy(false);
        }
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        _cts?.Cancel();
        StatusText.Text = "Cancelando…";
    }
}
