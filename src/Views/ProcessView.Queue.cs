/*
 * Manages the processing queue. Files and folders arrive through pickers or drag-and-drop and are
 * expanded into one QueueItem per image, TIFF frame or PDF page. Each item is keyed as
 * path|kind|index to skip duplicates, and new items are appended in one batch before numbering and
 * thumbnail loading. Sorting, moving, reversing and internal drops each build a complete target
 * order and hand it to Reorder, which moves items in place, renumbers them and restores the
 * selection. Selection changes drive the open editor and a restartable preview timer, and
 * _selectingFromCode marks changes the code makes itself so they are not taken as the user
 * switching items.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CyneNia.Core;
using Avalonia.Media;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace CyneNia.Views;

public partial class ProcessView : UserControl
{
    private async void OnAddFiles(object? sender, RoutedEventArgs e)
    {
        // Both pickers give up silently when the control is not hosted in a Window; no dialog is
        // shown and nothing is added.
        var provider = Owner?.StorageProvider;
        if (provider is null) return;
        var picked = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Selecionar imagens ou PDFs",
            AllowMultiple = true,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Imagens e PDF")
                {
                    // PDFs share the image filter, and the "All" choice can return anything, but
                    // Expand still filters every path through ImageEngine, so unsupported files
                    // never reach the queue.
                    Patterns = new[] { "*.jpg", "*.jpeg", "*.jfif", "*.jpe", "*.png", "*.bmp", "*.gif",
                                       "*.tif", "*.tiff", "*.webp", "*.heic", "*.heif", "*.pdf" }
                },
                new FilePickerFileType("PDF") { Patterns = new[] { "*.pdf" } },
                FilePickerFileTypes.All
            }
        });
        // Picked entries with no local path are dropped, and if none remain AddPaths is never
        // called, so no "nothing found" notice appears.
        var paths = picked.Select(f => f.TryGetLocalPath()).Where(p => p is not null).ToList();
        if (paths.Count > 0) AddPaths(paths!);
    }

    /// <summary>
    /// Several folders may be picked; Expand walks each one recursively.
    /// </summary>
    private async void OnAddFolder(object? sender, RoutedEventArgs e)
    {
        var provider = Owner?.StorageProvider;
        if (provider is null) return;
        var picked = await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Selecionar pasta com imagens",
            AllowMultiple = true
        });
        var paths = picked.Select(f => f.TryGetLocalPath()).Where(p => p is not null).ToList();
        if (paths.Count > 0) AddPaths(paths!);
    }

    // Expande pastas em arquivos, respeitando a ordem natural dos nomes.
    private static IEnumerable<string> Expand(IEnumerable<string> paths)
    {
        // The iterator is lazy and keeps the input order; a path that is neither an existing
        // folder nor a supported existing file is dropped without notice.
        foreach (var p in paths)
        {
            if (Directory.Exists(p))
            {
                List<string> files;
                try
                {
                    // The listing is materialized inside the try because C# forbids yield return
                    // in a try block that has a catch; a folder that cannot be listed is logged
                    // and skipped while the other paths continue.
                    files = Directory.EnumerateFiles(p, "*", SearchOption.AllDirectories).ToList();
                }
                catch (Exception ex)
                {
                    Log.Write("Falha ao listar " + p, ex);
                    continue;
                }
                // Sorting covers all files found under this one folder, subfolders included, by
                // full path; files from different input paths keep the order of their inputs.
                foreach (var f in files
                    .Where(f => (ImageEngine.IsImage(f) || ImageEngine.IsPdf(f))
                                && !Path.GetFileName(f).StartsWith("._")) // arquivos do macOS
                    .OrderBy(f => f, Comparer<string>.Create(NaturalComparer.Compare)))
                    yield return f;
            }
            else if (File.Exists(p) && (ImageEngine.IsImage(p) || ImageEngine.IsPdf(p)))
                yield return p;
        }
    }

    /// <summary>
    /// Expands the paths, stages one QueueItem per page or frame, and appends the whole batch at
    /// once. Thumbnails load after that, and a single summary notice reports counts of added,
    /// already queued and unreadable files.
    /// </summary>
    public async void AddPaths(IEnumerable<string> paths)
    {
        // While a batch is processing the queue is frozen; nothing is expanded or added.
        if (IsBusy) { MainWindow.Notify("Aguarde o lote atual terminar para adicionar novos arquivos.", DialogKind.Warning); return; }
        var files = Expand(paths).ToList();
        if (files.Count == 0) { MainWindow.Notify("Nenhum arquivo compatível encontrado.", DialogKind.Warning); return; }

        // Duplicate key: the same path, kind and page/frame index count as the same entry,
        // compared ordinally so case differences are distinct.
        var existing = new HashSet<string>(_items.Select(i => $"{i.Source.Path}|{i.Source.Kind}|{i.Source.Index}"),
                                           StringComparer.Ordinal);
        int added = 0, skipped = 0, failed = 0;
        var newItems = new List<QueueItem>();

        StatusText.Text = "Lendo arquivos…";
        foreach (var file in files)
        {
            // Guarda a data para a ordenação por data funcionar sem reler
            // o arquivo depois (em rede isso travaria a lista).
            DateTime mod = DateTime.MinValue;
            // If the date cannot be read it stays DateTime.MinValue, so such files sort first
            // under date ordering.
            try { mod = File.GetLastWriteTime(file); } catch { }
            var name = Path.GetFileName(file);
            try
            {
                if (ImageEngine.IsPdf(file))
                {
                    // A page count of zero or less counts the file as one failure without
                    // throwing.
                    int pages = await PdfOpen.PageCountAsync(file);
                    if (pages <= 0) { failed++; continue; }
                    for (int p = 0; p < pages; p++)
                    {
                        var key = $"{file}|{SourceKind.PdfPage}|{p}";
                        // Add returns false both for entries already queued and for repeats within
                        // this batch, such as a file reached through a folder and also picked
                        // directly.
                        if (!existing.Add(key)) { skipped++; continue; }
                        newItems.Add(new QueueItem
                        {
                            Source = new SourceRef { Path = file, Kind = SourceKind.PdfPage, Index = p },
                            Name = name,
                            Badge = $"PDF · p. {p + 1}",
                            Modified = mod
                        });
                    }
                    // Skips the image branch; the PDF has been fully staged.
                    continue;
                }
                // ConfigureAwait não dá aqui: o resto precisa da thread de UI.
                int frames = 1;
                // Only TIFFs are probed for frames; other images give one item with Index 0 and no
                // badge. A 3-frame TIFF yields three items badged "TIFF · 1/3" to "TIFF · 3/3".
                if (ImageEngine.IsTiff(file))
                    frames = await Task.Run(() => ImageEngine.CountTiffFrames(file));
                for (int f = 0; f < frames; f++)
                {
                    var key = $"{file}|{SourceKind.Image}|{f}";
                    if (!existing.Add(key)) { skipped++; continue; }
                    newItems.Add(new QueueItem
                    {
                        Source = new SourceRef { Path = file, Kind = SourceKind.Image, Index = f },
                        Name = name,
                        Badge = frames > 1 ? $"TIFF · {f + 1}/{frames}" : null,
                        Modified = mod
                    });
                }
            }
            catch (Exception ex)
            {
                // Any exception while probing a file counts that file once as failed.
                failed++;
                Log.Write("Falha ao adicionar " + file, ex);
            }
        }

        // Uma lista vazia × 2000 itens: o binding recalcula o Index a cada
        // inserção (O(n²) em UI). Adiciona tudo de uma vez, depois renumera,
        // e lê as miniaturas em uma passada só.
        // Another add may have queued the same pages while this one awaited page or frame counts.
        var queued = new HashSet<string>(_items.Select(i => $"{i.Source.Path}|{i.Source.Kind}|{i.Source.Index}"), StringComparer.Ordinal);
        // Items queued by another add during the awaits above are discarded here and counted as
        // skipped, so the same page never appears twice.
        skipped += newItems.RemoveAll(i => queued.Contains($"{i.Source.Path}|{i.Source.Kind}|{i.Source.Index}"));
        foreach (var it in newItems) { _items.Add(it); added++; }
        Renumber();
        // Each LoadThumb runs on its own without being awaited; the notice below does not wait for
        // thumbnails.
        foreach (var it in newItems) LoadThumb(it);

        // When nothing was selected, the first queue item becomes selected so the preview has
        // something to show.
        if (QueueList.SelectedItem is null && _items.Count > 0)
            QueueList.SelectedIndex = 0;

        var msg = $"{added} imagem(ns) adicionada(s)";
        if (skipped > 0) msg += $" • {skipped} já estava(m) na fila";
        if (failed > 0) msg += $" • {failed} arquivo(s) não puderam ser lidos";
        // Any unreadable file turns the notice into a warning even if others were added.
        MainWindow.Notify(msg, failed > 0 ? DialogKind.Warning : DialogKind.Success);
        UpdateState();
    }

    /// <summary>
    /// Loads a thumbnail off the UI thread. Every call bumps ThumbVersion, so when loads overlap
    /// (for example rotating twice in a row) only the one started last sets Thumb, Error and
    /// Loading.
    /// </summary>
    private async void LoadThumb(QueueItem it)
    {
        // Only the newest load of an item writes its thumbnail and clears its loading flag.
        int ver = ++it.ThumbVersion;
        it.Loading = true; it.Error = null;
        var orient = Options.AutoOrient;
        // The snapshot is taken before waiting on the gate, so the load uses the item's state at
        // request time; later changes start a new load with a higher version.
        var src = it.Snapshot();
        // The gate limits how many thumbnails decode at once; it is released in finally on every
        // path, success or failure.
        await _thumbGate.WaitAsync();
        try
        {
            var buf = await Task.Run(() => ImageEngine.LoadThumbnail(src, 280, orient));
            // A stale result is dropped: if version 1 finishes after version 2 started, ver is 1
            // while ThumbVersion is 2 and Thumb is left alone.
            if (ver == it.ThumbVersion) it.Thumb = UiImage.ToBitmap(buf);
        }
        catch (Exception ex)
        {
            if (ver == it.ThumbVersion) it.Error = "Não foi possível ler: " + ex.Message;
            Log.Write("Miniatura " + src.Path, ex);
        }
        finally { if (ver == it.ThumbVersion) it.Loading = false; _thumbGate.Release(); }
    }

    /// <summary>
    /// Order is 1-based and follows collection position; every add, move or removal must be
    /// followed by this call to keep numbering and the name example current.
    /// </summary>
    private void Renumber()
    {
        for (int i = 0; i < _items.Count; i++) _items[i].Order = i + 1;
        UpdateNameExample();
    }

    // Aplica uma ordem nova movendo cada item na coleção – nunca recria
    // a lista, então a seleção e o editor ficam intactos.
    private void Reorder(IEnumerable<QueueItem> ordered)
    {
        // The target must contain exactly the queue's items; positions are looked up in _items by
        // reference equality.
        var targetList = ordered.ToList();
        var sel = Selected();
        // Moves and the re-selection below raise SelectionChanged; the flag keeps those events
        // from switching the editor to another item.
        _selectingFromCode = true;
        try
        {
            // After step i, positions 0..i match the target. Example: queue A B C, target C A B:
            // at i=0 C moves from 2 to 0, giving C A B, and no further moves are needed.
            for (int i = 0; i < targetList.Count; i++)
            {
                var cur = _items.IndexOf(targetList[i]);
                if (cur != i) _items.Move(cur, i);
            }
            Renumber();
            QueueList.SelectedItems.Clear();
            // The selection captured before moving is restored item by item, so it survives even
            // if moves disturbed it.
            foreach (var s in sel) QueueList.SelectedItems.Add(s);
        }
        finally { _selectingFromCode = false; }
        // The preview is scheduled after the flag is cleared.
        SchedulePreview();
    }

    private static int CompareItems(QueueItem a, QueueItem b)
    {
        // Ascending by path, then by page or frame index within the same file.
        var c = NaturalComparer.Compare(a.Source.Path, b.Source.Path);
        return c != 0 ? c : a.Source.Index.CompareTo(b.Source.Index);
    }

    private void OnSortAsc(object? sender, RoutedEventArgs e)
    {
        var list = _items.ToList();
        list.Sort(CompareItems);
        Reorder(list);
    }

    private void OnSortDesc(object? sender, RoutedEventArgs e)
    {
        var list = _items.ToList();
        // Paths descend but pages keep ascending within each file: b.pdf p1, b.pdf p2, then a.pdf
        // p1.
        list.Sort((a, b) =>
        {
            var c = NaturalComparer.Compare(b.Source.Path, a.Source.Path);
            return c != 0 ? c : a.Source.Index.CompareTo(b.Source.Index);
        });
        Reorder(list);
    }

    private void OnSortDate(object? sender, RoutedEventArgs e)
        => Reorder(_items.OrderBy(i => i.Modified).ThenBy(i => i, Comparer<QueueItem>.Create(CompareItems)));

    private void OnReverse(object? sender, RoutedEventArgs e)
        => Reorder(_items.Reverse().ToList());

    private List<QueueItem> Selected()
        => QueueList.SelectedItems?.Cast<QueueItem>().OrderBy(i => _items.IndexOf(i)).ToList() ?? new();

    /// <summary>
    /// Rotates each item by delta degrees and reloads its thumbnail; +90 comes from the rotate
    /// buttons and plain R, -90 from rotate-left and Shift+R.
    /// </summary>
    private void Rotate(IEnumerable<QueueItem> items, int delta)
    {
        foreach (var it in items)
        {
            it.Rotate(delta);
            // Miniatura e página são recalculadas com a nova orientação.
            LoadThumb(it);
        }
        SchedulePreview();
    }

    private void OnRotateSelected(object? sender, RoutedEventArgs e) => Rotate(Selected(), 90);
    private void OnRotateLeftSelected(object? sender, RoutedEventArgs e) => Rotate(Selected(), -90);

    private void OnRotateItem(object? sender, RoutedEventArgs e)
    {
        // The per-row button carries its item in Tag; other senders are ignored.
        if ((sender as Control)?.Tag is QueueItem it) Rotate(new[] { it }, 90);
    }

    private void OnRemoveSelected(object? sender, RoutedEventArgs e) => Remove(Selected());

    private void Remove(IList<QueueItem> items)
    {
        if (items.Count == 0) return;
        // The editor is closed before its own item leaves the queue.
        if (Editor.IsOpen && items.Contains(Editor.Item!)) Editor.CloseEditor();
        // Items come from Selected(), so items[0] holds the lowest selected index. Removing
        // positions 3 and 4 from five items gives first = 3, clamped to 2, so the new last item
        // becomes selected.
        var first = _items.IndexOf(items[0]);
        foreach (var it in items) _items.Remove(it);
        Renumber();
        if (_items.Count > 0) QueueList.SelectedIndex = Math.Clamp(first, 0, _items.Count - 1);
        SchedulePreview();
    }

    private async void OnClear(object? sender, RoutedEventArgs e)
    {
        if (_items.Count == 0) return;
        // Clearing asks for confirmation first; declining leaves the queue untouched.
        if (!await Dialog.Confirm("Limpar a fila", $"Remover as {_items.Count} imagens da fila?", "Limpar", "Cancelar", DialogKind.Warning)) return;
        if (Editor.IsOpen) Editor.CloseEditor();
        _items.Clear();
        SchedulePreview();
    }

    private void OnMoveTop(object? sender, RoutedEventArgs e)
    {
        var sel = Selected();
        // Selected items go to the top keeping their relative order; the rest follow in their
        // current order.
        Reorder(sel.Concat(_items.Except(sel)).ToList());
    }

    private void OnMoveBottom(object? sender, RoutedEventArgs e)
    {
        var sel = Selected();
        // Selected items move to the end keeping their relative order.
        Reorder(_items.Except(sel).Concat(sel).ToList());
    }

    private void OnOpenOriginal(object? sender, RoutedEventArgs e)
    {
        if (QueueList.SelectedItem is QueueItem it) Shell.Open(it.Source.Path);
    }

    private void OnShowOriginal(object? sender, RoutedEventArgs e)
    {
        if (QueueList.SelectedItem is QueueItem it) Shell.ShowInFolder(it.Source.Path);
    }

    // Atalhos da fila: Delete remove, Enter abre o editor, ⌘Z desfaz, R gira.
    private static bool Cmd(KeyEventArgs e)
        => e.KeyModifiers.HasFlag(KeyModifiers.Meta) || e.KeyModifiers.HasFlag(KeyModifiers.Control);

    /// <summary>
    /// Letter shortcuts ignore Ctrl/⌘ combinations so those stay free for other bindings; the
    /// handlers are called with null sender and arguments.
    /// </summary>
    private void OnListKey(object? sender, KeyEventArgs e)
    {
        if (e.Key is Key.Delete or Key.Back)
        {
            OnRemoveSelected(null, null); e.Handled = true;
        }
        else if (e.Key == Key.E && !Cmd(e))
        {
            OnEditCrop(null, null); e.Handled = true;
        }
        else if (e.Key == Key.D && !Cmd(e))
        {
            OnEditCuts(null, null); e.Handled = true;
        }
        else if (e.Key == Key.J && !Cmd(e))
        {
            OnCollage(null, null); e.Handled = true;
        }
        else if (e.Key == Key.T && !Cmd(e))
        {
            OnEditEnhance(null, null); e.Handled = true;
        }
        else if (e.Key == Key.Z && Cmd(e))
        {
            // ⌘Z desfaz a última alteração da seleção — o mesmo atalho do
            // histórico do editor.
            OnUndoStep(null, null); e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            // Enter is marked handled only when an item is selected; otherwise it keeps routing.
            if (QueueList.SelectedItem is QueueItem it)
            {
                OpenEditor(it, EditTool.Crop);
                e.Handled = true;
            }
        }
        else if (e.Key == Key.R && !Cmd(e))
        {
            // Shift reverses the rotation direction.
            Rotate(Selected(), e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -90 : 90);
            e.Handled = true;
        }
        // Setas deixam a ListBox mover/estender a seleção: o editor
        // acompanha o item selecionado automaticamente.
    }

    // O editor abre pelo duplo clique e pelo Enter.
    private void OnListDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Duplo clique em cima de um botão de ação não deve abrir o editor.
        if (e.Source is Visual v && v.FindAncestorOfType<Button>(true) is not null) return;
        // A double tap outside any row does nothing.
        if (ItemFrom(e.Source) is { } it) OpenEditor(it, EditTool.Crop);
    }

    private void OnViewItem(object? sender, RoutedEventArgs e)
    {
        var it = QueueList.SelectedItem as QueueItem;
        if (it is null) return;
        // An Index above 0 on an image means a later TIFF frame.
        if (it.Source.Kind == SourceKind.PdfPage || it.Source.Index > 0)
        {
            // Página de um PDF ou quadro de um TIFF multipágina: só o
            // aplicativo do sistema percorre esses arquivos.
            Shell.Open(it.Source.Path);
            return;
        }
        // Navega entre cada arquivo uma vez (a primeira página), em ordem.
        var paths = _items.Where(i => i.Source.Kind == SourceKind.Image && i.Source.Index == 0)
                          .Select(i => i.Source.Path).Distinct().ToList();
        // The viewer gets each image file once in queue order; the start index is the position of
        // the selected file's path in that list.
        var win = new ViewerWindow(paths, paths.IndexOf(it.Source.Path));
        if (Owner is not null) win.Show(Owner); else win.Show();
    }

    private static QueueItem? ItemFrom(object? source)
        => (source as Visual)?.FindAncestorOfType<ListBoxItem>(true)?.DataContext as QueueItem;

    private void OnListPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var pt = e.GetCurrentPoint(QueueList);
        // Only a left press can start a drag; any other button cancels a pending candidate.
        if (!pt.Properties.IsLeftButtonPressed)
        {
            _dragCandidate = null;
            return;
        }
        _dragStart = e.GetPosition(QueueList);
        // Botão em cima do item não deve iniciar arraste (e.Source
        // pode ser o Image dentro do Button, por isso olha a árvore).
        _dragCandidate = (e.Source as Visual)?.FindAncestorOfType<Button>(true) is null
            ? ItemFrom(e.Source) : null;
    }

    private async void OnListPointerMoved(object? sender, PointerEventArgs e)
    {
        // Ignores moves without a pending candidate and moves during an active drag, so one press
        // starts at most one drag.
        if (_dragCandidate is null || _dragging) return;
        if (!e.GetCurrentPoint(QueueList).Properties.IsLeftButtonPressed) return;
        var delta = e.GetPosition(QueueList) - _dragStart;
        // The drag starts once the pointer travels 8 px or more on either axis: (5, 9) starts it,
        // (7, 7) does not.
        if (Math.Abs(delta.X) < 8
            && Math.Abs(delta.Y) < 8) return;
        // Arrasta os selecionados (multi-drag reordena o grupo);
        // o item agarrado sendo único, mantém só ele.
        if (!QueueList.SelectedItems!.Contains(_dragCandidate))
        {
            QueueList.SelectedItems.Clear();
            QueueList.SelectedItems.Add(_dragCandidate);
        }
        // Clearing the candidate stops later move events of this press from starting another drag.
        _dragCandidate = null;
        _dragging = true;
        try
        {
            var data = new DataObject();
            // The payload is only a marker; on drop the dragged items are read back from the
            // current selection.
            data.Set(InternalDragFormat, "1");
            await DragDrop.DoDragDrop(e, data, DragDropEffects.Move);
        }
        finally { _dragging = false; }
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // Internal reorders show Move; external files are accepted as Copy only when no batch is
        // running, and then the drop hint appears.
        if (e.Data.Contains(InternalDragFormat))
            e.DragEffects = DragDropEffects.Move;
        else if (e.Data.Contains(DataFormats.Files) && !IsBusy)
        {
            e.DragEffects = DragDropEffects.Copy;
            DropHint.IsVisible = true;
        }
        else e.DragEffects = DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Hides the hint shown by OnDragOver once the drag leaves.
    /// </summary>
    private void OnDragLeave(object? sender, DragEventArgs e) => DropHint.IsVisible = false;

    private void OnDrop(object? sender, DragEventArgs e)
    {
        DropHint.IsVisible = false;
        if (e.Data.Contains(InternalDragFormat))
        {
            // The dragged group is the selection in queue order.
            var dragged = Selected();
            if (dragged.Count == 0) return;
            // Linha sobre a qual soltou (ou fim da lista se caiu entre
            // itens ou abaixo de todos). Solto sobre um selecionado: nada muda.
            var row = (e.Source as Visual)?.FindAncestorOfType<ListBoxItem>(true);
            var target = row?.DataContext as QueueItem;
            var newList = _items.Except(dragged).ToList();
            // Dropping between rows or below the last row appends the group at the end.
            int idx = newList.Count;
            if (target is not null && !dragged.Contains(target))
            {
                idx = newList.IndexOf(target);
                // The right half of the row inserts after the target. Example: A B C D, drag B
                // onto C's right half: newList A C D, C at 1, idx 2, result A C B D.
                if (e.GetPosition(row!).X > row!.Bounds.Width / 2) idx++;
            }
            else if (target is not null) return;
            newList.InsertRange(idx, dragged);
            Reorder(newList);
        }
        else if (e.Data.Contains(DataFormats.Files) && !IsBusy)
        {
            // Dropped files go through AddPaths like picked ones; entries without a local path are
            // dropped.
            var paths = e.Data.GetFiles()?.Select(f => f.TryGetLocalPath()).Where(p => p is not null).ToList();
            if (paths is { Count: > 0 }) AddPaths(paths!);
        }
        e.Handled = true;
    }

    /// <summary>
    /// Keeps the open editor on the selected item (after confirming discards), updates the
    /// expanded-view position and restarts the preview timer.
    /// </summary>
    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Trocar a seleção com o editor aberto troca o item aberto
        // também – mas confirmando antes que há alterações a descartar.
        if (Editor.IsOpen && !_selectingFromCode)
        {
            var sel = QueueList.SelectedItem as QueueItem;
            // Runs without being awaited; the confirmation dialog resolves after this handler
            // returns.
            if (sel is not null && !ReferenceEquals(sel, Editor.Item))
                _ = SwitchEditorItemAsync(sel);
        }
        // Com a prévia expandida, o contador de posição segue o item selecionado.
        if (_expanded) UpdateExpandedPos();
        SchedulePreview();
    }

    private async Task SwitchEditorItemAsync(QueueItem sel)
    {
        // Accepting loads the new item and resets _selectedAtOpen to it alone.
        if (await Editor.ConfirmDiscard())
        {
            _selectedAtOpen = new List<QueueItem> { sel };
            Editor.LoadItem(sel);
        }
        else
        {
            // Declining puts the selection back on the editor's item; the flag keeps that change
            // from triggering another switch.
            _selectingFromCode = true;
            QueueList.SelectedItems.Clear();
            QueueList.SelectedItem = Editor.Item;
            _selectingFromCode = false;
        }
    }

    // Debounce: troca seleção/exibição rápido não processa uma prévia por toque.
    private void SchedulePreview()
    {
        // Stopping then starting restarts the interval, so in a burst of calls only the last one
        // produces a preview.
        _previewTimer.Stop();
        _previewTimer.Start();
    }
}
