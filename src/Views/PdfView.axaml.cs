/*
 * Drives a page that turns PDF files into images: it keeps a list of PdfItem entries, fed by a
 * file picker, folders or drag and drop, and shows a settings panel bound directly to
 * App.Settings.Pdf. Adding a file first counts its pages and loads a first-page thumbnail, and
 * only then does the item count toward conversion. UpdateState recomputes the page total from the
 * page range after every list or option change, and enables the convert button only when that
 * total is positive. OnConvert snapshots the ready items and passes them to
 * BatchRunner.RunPdfAsync with a cancellation source that OnCancel triggers, while SetBusy locks
 * the list and the settings.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using CyneNia.Core;
using static CyneNia.Core.BatchRunner;

namespace CyneNia.Views
{
    /// <summary>
    /// Tela de conversão de PDF em imagens.
    /// </summary>
    public partial class PdfView : UserControl
    {
        /// <summary>
        /// Backs PdfList; any add, remove or clear raises CollectionChanged, which reruns
        /// UpdateState.
        /// </summary>
        readonly ObservableCollection<PdfItem> _items = new();
        /// <summary>
        /// Exists only while a conversion runs: OnConvert creates it, and its finally block
        /// disposes it and sets it to null.
        /// </summary>
        CancellationTokenSource? _cts;
        bool _syncing;                   // evita loop entre o campo DPI e o segmentador
        /// <summary>
        /// Stays false until the constructor finishes, so preset and layout-toggle events raised
        /// during setup are ignored.
        /// </summary>
        bool _ready;

        /// <summary>
        /// Set only through SetBusy; while true, AddFiles refuses input, drag-over shows no copy
        /// effect and the convert button stays disabled.
        /// </summary>
        public bool IsBusy { get; private set; }

        /// <summary>Configurações desta aba.</summary>
        PdfOptions Options => App.Settings.Pdf;

        public PdfView()
        {
            InitializeComponent();

            PdfList.ItemsSource = _items;
            _items.CollectionChanged += (_, _) => UpdateState();

            // O contexto do painel de configurações é o próprio objeto de configurações.
            SettingsPanel.DataContext = Options;
            // Every option change reaches OnOptionChanged, so editing the range or DPI in the
            // panel refreshes the count and status at once.
            Options.PropertyChanged += OnOptionChanged;

            // Runs before the preset handlers are attached, so checking the matching button here
            // cannot write back into Options.Dpi.
            SyncDpiPreset();
            UpdateOutputFolder();
            UpdateState();

            foreach (var rb in new[] { Dpi96, Dpi150, Dpi200, Dpi300, Dpi600 })
                rb.IsCheckedChanged += OnDpiPreset;

            // Toggles raised before _ready are ignored; the first layout comes later through
            // SizeChanged.
            SwList.IsCheckedChanged += (_, _) => { if (_ready) ApplyLayout(); };
            SwOpts.IsCheckedChanged += (_, _) => { if (_ready) ApplyLayout(); };

            // Atalhos do PdfList e abertura ao dar duplo clique
            PdfList.KeyDown += OnListKey;
            PdfList.DoubleTapped += (_, _) =>
            {
                if (PdfList.SelectedItem is PdfItem item) Shell.Open(item.Path);
            };
            // Clicking the empty placeholder opens the same picker as the add button.
            EmptyState.PointerReleased += (_, _) => OnAdd(null, null);

            // The handlers sit on the whole card, so drops work in either column layout.
            ListCard.AddHandler(DragDrop.DragOverEvent, OnDragOver);
            ListCard.AddHandler(DragDrop.DragLeaveEvent, (_, _) => DropHint.IsVisible = false);
            ListCard.AddHandler(DragDrop.DropEvent, OnDrop);

            // The first layout is applied here, once the control has a width; ApplyLayout returns
            // early while the width minus padding is zero or less.
            SizeChanged += (_, _) => ApplyLayout();
            _ready = true;
        }

        void OnOptionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a DPI change needs the radio buttons resynced; every change updates the count
            // and status.
            if (e.PropertyName == nameof(Options.Dpi)) SyncDpiPreset();
            UpdateState();
        }

        void SyncDpiPreset()
        {
            // _syncing makes OnDpiPreset ignore the IsChecked changes set in code below.
            _syncing = true;
            foreach (var rb in new[] { Dpi96, Dpi150, Dpi200, Dpi300, Dpi600 })
                rb.IsChecked = (string?)rb.Tag == Options.Dpi.ToString();

            _syncing = false;
            // Multiplies the A4 size in inches by the DPI; for example, 300 dpi gives ≈ 2481 ×
            // 3507 px.
            DpiHint.Text = $"Uma página A4 fica com ≈ {8.27 * Options.Dpi:0} × {11.69 * Options.Dpi:0} px";
        }

        void OnDpiPreset(object? sender, RoutedEventArgs e)
        {
            if (_syncing || !_ready) return;
            // Unchecking the old button also raises IsCheckedChanged, so only the button that
            // became checked sets the DPI, parsed from its Tag.
            if (sender is RadioButton { IsChecked: true } rb)
                Options.Dpi = int.Parse((string)rb.Tag!);
        }

        public void UpdateOutputFolder() => OutputFolderText.Text = App.Settings.EffectiveOutputRoot;

        // Layout responsivo
        void ApplyLayout()
        {
            // 32 is taken off as horizontal padding before any threshold is tested.
            double w = Bounds.Width - 32;
            if (w <= 0) return;

            // Below 828 px the list and the settings share column 0, and the SwList and SwOpts
            // toggles choose which of them is shown.
            bool narrow = w < 828;
            var cols = LayoutRoot.ColumnDefinitions;
            LayoutSwitch.IsVisible = narrow;

            if (narrow)
            {
                cols[1].Width = new GridLength(0);
                cols[2].Width = new GridLength(0);
                Grid.SetColumn(SettingsScroll, 0);
                ListCard.IsVisible = SwList.IsChecked == true;
                SettingsScroll.IsVisible = SwOpts.IsChecked == true;
            }
            else
            {
                cols[1].Width = new GridLength(14);
                // The settings column widens in steps; for example, a 1100 px control gives w =
                // 1068, so the column is 350 and the list gets 1068 − 350 − 14 = 704 px.
                cols[2].Width = new GridLength(w >= 1300 ? 380 : w >= 1000 ? 350 : 320);
                Grid.SetColumn(SettingsScroll, 2);
                ListCard.IsVisible = true;
                SettingsScroll.IsVisible = true;
            }

            LblCancel.IsVisible = w >= 700;
            // Below 460 px of list width, only the first child of each header button's StackPanel
            // stays visible.
            var listWidth = narrow ? w : w - cols[2].Width.Value - 14;
            var showLabels = listWidth >= 460;
            foreach (var b in HeaderButtons.Children.OfType<Button>())
            {
                if (b.Content is StackPanel sp && sp.Children.Count > 1)
                    sp.Children[1].IsVisible = showLabels;
            }
        }

        // Adição/remoção de arquivos
        async void OnAdd(object? sender, RoutedEventArgs? e)
        {
            // Without a Window owner or a storage provider there is no picker to show, so nothing
            // happens.
            if (TopLevel.GetTopLevel(this) is not Window w || w.StorageProvider is not { } sp) return;

            var files = await sp.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Selecionar PDF",
                AllowMultiple = true,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("PDF") { Patterns = new[] { "*.pdf" } },
                },
            });

            // Picked files with no local path are dropped, because AddFiles works on filesystem
            // paths.
            var paths = files.Select(f => f.TryGetLocalPath())
                             .Where(p => p is not null)
                             .Select(p => p!)
                             .ToList();

            if (paths.Count > 0) AddFiles(paths);
        }

        /// <summary>Aceita arquivos .pdf e pastas (varre recursivamente). Conta as páginas de cada um.</summary>
        public async void AddFiles(System.Collections.Generic.IEnumerable<string> paths)
        {
            // Adding is refused while a conversion runs; the user gets a warning instead.
            if (IsBusy)
            {
                MainWindow.Notify("Aguarde a conversão atual terminar para adicionar novos PDFs.", DialogKind.Warning);
                return;
            }

            var found = new System.Collections.Generic.List<string>();
            foreach (var p in paths)
            {
                // Folders are searched recursively for *.pdf, and their files are added in natural
                // sort order; single files are kept only if ImageEngine.IsPdf accepts them.
                if (Directory.Exists(p))
                    found.AddRange(Directory.EnumerateFiles(p, "*.pdf", SearchOption.AllDirectories)
                                            .OrderBy(f => f, Comparer<string>.Create(NaturalComparer.Compare)));
                else if (File.Exists(p) && ImageEngine.IsPdf(p))
                    found.Add(p);
            }

            if (found.Count == 0)
            {
                MainWindow.Notify("Nenhum PDF encontrado.", DialogKind.Warning);
                return;
            }

            foreach (var path in found)
            {
                // Paths already listed are skipped by exact, case-sensitive comparison, so the
                // same file given twice is added once.
                if (_items.Any(i => string.Equals(i.Path, path, StringComparison.Ordinal))) continue;

                var item = new PdfItem
                {
                    Path = path,
                    Name = Path.GetFileName(path),
                    SizeText = BatchRunner.FormatBytes(new FileInfo(path).Length),
                };
                // The item is shown at once, before its page count is known, but it counts toward
                // conversion only after Ready is set.
                _items.Add(item);

                // contagem de páginas em thread de fundo (o PDFium pode demorar em arquivos grandes)
                int pages = await PdfOpen.PageCountAsync(path);
                // An item with a page count of zero or less is removed again and never becomes
                // Ready.
                if (pages <= 0) { _items.Remove(item); continue; }

                item.PageCount = pages;
                item.Ready = true;

                // miniatura da primeira página
                try
                {
                    // Renders page index 0 off the UI thread at size 120; a failure is only
                    // logged, which leaves the item without a thumbnail but still Ready.
                    Buf thumb = await Task.Run(() =>
                        ImageEngine.LoadThumbnail(new SourceRef
                        {
                            Path = path, Kind = SourceKind.PdfPage, Index = 0,
                        }, 120, true));
                    item.Thumb = UiImage.ToBitmap(thumb);
                }
                catch (Exception ex) { Log.Write("Miniatura do PDF", ex); }

                // Needed because setting PageCount and Ready changes no collection membership, so
                // CollectionChanged would not refresh the total.
                UpdateState();
            }
        }

        void OnRemove(object? sender, RoutedEventArgs e)
        {
            // Remove buttons carry their PdfItem in Tag.
            if ((sender as Control)?.Tag is PdfItem item)
            {
                _items.Remove(item);
                // Forget is called with the removed path, here and in the Delete key handler below.
                PdfRasterizer.Forget(item.Path);
            }
        }

        void OnClear(object? sender, RoutedEventArgs e)
        {
            // Each path is passed to PdfRasterizer.Forget before the list is emptied, as single
            // removals do.
            foreach (var item in _items) PdfRasterizer.Forget(item.Path);
            _items.Clear();
        }

        void OnListKey(object? sender, KeyEventArgs e)
        {
            // Delete and Backspace both remove the selected item; the key is marked handled only
            // when something was removed.
            if (e.Key is Key.Delete or Key.Back)
            {
                if (PdfList.SelectedItem is PdfItem item) { _items.Remove(item); PdfRasterizer.Forget(item.Path); e.Handled = true; }
            }
        }

        // Arrastar e soltar no cartão inteiro (funciona em qualquer layout)
        void OnDragOver(object? sender, DragEventArgs e)
        {
            // A drop is offered only for file data, and only when no conversion is running.
            bool has = e.Data.Contains(DataFormats.Files) && !IsBusy;
            e.DragEffects = has ? DragDropEffects.Copy : DragDropEffects.None;
            DropHint.IsVisible = has;
            e.Handled = true;
        }

        void OnDrop(object? sender, DragEventArgs e)
        {
            DropHint.IsVisible = false;
            // If GetFiles returns null, files is null and nothing is added.
            var files = e.Data.GetFiles()?.Select(f => f.TryGetLocalPath())
                              .Where(p => p is not null).Select(p => p!).ToList();
            if (files is { Count: > 0 }) AddFiles(files);
        }

        /// <summary>Quantas páginas serão convertidas, considerando o intervalo atual.</summary>
        int CountPages()
        {
            // Items still waiting for their page count are left out.
            int total = 0;
            foreach (var item in _items.Where(i => i.Ready))
            {
                // Any exception from ParseRange turns the whole total into -1, which UpdateState
                // reports as an invalid range.
                try { total += ParseRange(Options.PageRange, item.PageCount).Count; }
                catch { return -1; }   // intervalo inválido
            }
            return total;
        }

        void UpdateState()
        {
            CountText.Text = _items.Count.ToString();
            EmptyState.IsVisible = _items.Count == 0;

            int pages = CountPages();
            // Negative means an invalid range and zero means no matching pages; both keep the
            // button disabled.
            BtnConvert.IsEnabled = !IsBusy && pages > 0;
            BtnConvertText.Text = pages <= 0 ? "Converter PDF" : $"Converter {pages} {(pages == 1 ? "página" : "páginas")}";

            // While busy, the status line belongs to the progress reporter, so it is not
            // overwritten here.
            if (!IsBusy)
                StatusText.Text = _items.Count == 0 ? "Adicione um ou mais PDFs." :
                                  pages < 0 ? "Intervalo de páginas inválido." :
                                  pages == 0 ? "Nenhuma página corresponde ao intervalo informado." :
                                  $"{_items.Count} PDF(s) • {pages} página(s) a converter a {Options.Dpi} dpi.";
        }

        void SetBusy(bool busy)
        {
            IsBusy = busy;
            // Disabling the card and the settings blocks list edits and option changes during the
            // run.
            ListCard.IsEnabled = !busy;
            SettingsScroll.IsEnabled = !busy;
            BtnCancel.IsVisible = busy;
            Progress.IsVisible = busy;
            if (busy) Progress.Value = 0;
            UpdateState();
        }

        // Conversão
        async void OnConvert(object? sender, RoutedEventArgs e)
        {
            // Only Ready items become jobs, copied into a new list so that later list changes do
            // not alter the running batch.
            var jobs = _items.Where(i => i.Ready)
                             .Select(i => new PdfJob { Path = i.Path, PageCount = i.PageCount })
                             .ToList();
            if (jobs.Count == 0 || IsBusy) return;

            _cts = new CancellationTokenSource();
            SetBusy(true);

            // Progress<T> made on the UI thread posts its callback back to that thread, so
            // controls can be set directly; Value is a fraction, e.g. 3 done of 12 gives 0.25.
            var progress = new Progress<BatchProgress>(p =>
            {
                Progress.Value = p.Total > 0 ? (double)p.Done / p.Total : 0;
                StatusText.Text = $"{p.Done} de {p.Total} • {p.Message}";
            });

            try
            {
                // Settings are saved before the batch starts.
                App.Settings.Save();
                var result = await BatchRunner.RunPdfAsync(jobs, Options, App.Settings.EffectiveOutputRoot,
                    progress, _cts.Token);

                Results.Show(result);
                // Cancellation is checked first, then errors; the output folder is opened only
                // after a run with no errors, and only when that option is set.
                if (result.Canceled) MainWindow.Notify("Conversão cancelada.", DialogKind.Warning);
                else if (result.Errors > 0) MainWindow.Notify($"Concluído com {result.Errors} falha(s).", DialogKind.Warning);
                else
                {
                    MainWindow.Notify($"{result.Items.Count} página(s) convertida(s) em {result.Elapsed.TotalSeconds:0.0} s.",
                        DialogKind.Success);
                    if (Options.OpenFolderWhenDone) Shell.Open(result.Folder);
                }
            }
            catch (Exception ex)
            {
                Log.Write("Falha na conversão de PDF", ex);
                await Dialog.Alert("Falha na conversão", ex.Message, DialogKind.Error);
            }
            finally
            {
                // Runs on success, failure or cancellation, so the busy state is cleared and a
                // later OnCancel finds no source.
                _cts.Dispose();
                _cts = null;
                SetBusy(false);
            }
        }

        void OnCancel(object? sender, RoutedEventArgs e)
        {
            // Only requests cancellation; the status keeps this text until OnConvert's finally
            // calls SetBusy(false).
            _cts?.Cancel();
            StatusText.Text = "Cancelando…";
        }
    }
}
