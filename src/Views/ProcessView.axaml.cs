/*
 * Hosts an image-processing workspace with a queue of items, a preview card and a settings panel,
 * and rearranges them to fit the available width. The settings panel is bound to the shared
 * process options. Every option change, except those that affect only names or batch extras,
 * schedules a preview that a 260 ms timer later renders. Queue changes flow through the observable
 * collection into UpdateState, and width changes flow through ApplyLayout and OnQueueListSize. The
 * constructor sets _ready last, so layout-tab events raised during setup are ignored.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Avalonia.Media;
using CyneNia.Core;
using Avalonia.Threading;
using Buf = CyneNia.Core.Buf;

namespace CyneNia.Views;

public partial class ProcessView : UserControl
{
    private CancellationTokenSource? _cts;
    private int _previewVersion;
    private Point _dragStart;
    private QueueItem? _dragCandidate;
    private bool _dragging;
    private string? _cacheKey;
    private Buf? _cacheBitmap;
    private LayoutMode _layout;
    private bool _expanded;
    private bool _selectingFromCode;
    private bool _syncExpand;
    private bool _maximizedByExpand;

    private const string InternalDragFormat = "x-evvotro-imagestudio-queue";

    /// <summary>
    /// Defaults to 140. OnQueueListSize rewrites it from the list width, within the range 96 to
    /// 200.
    /// </summary>
    public static readonly StyledProperty<double> TileSizeProperty =
        AvaloniaProperty.Register<ProcessView, double>(nameof(TileSize), 140);

    /// <summary>Options whose change alters only the file names or the batch extras, not the pixels.</summary>
    private static readonly HashSet<string> NoPreviewProps =
    [
        nameof(CyneNia.Core.ProcessOptions.NamePattern), nameof(CyneNia.Core.ProcessOptions.CreatePdf),
        nameof(CyneNia.Core.ProcessOptions.PdfName), nameof(CyneNia.Core.ProcessOptions.CreateZip),
        nameof(CyneNia.Core.ProcessOptions.OpenFolderWhenDone)
    ];

    public double TileSize
    {
        get => GetValue(TileSizeProperty);
        set => SetValue(TileSizeProperty, value);
    }

    public bool IsBusy { get; private set; }

    public bool MaximizedByExpand => _maximizedByExpand;

    /// <summary>
    /// These are the shared application settings, so the font fallback in the constructor changes
    /// the saved FontFamily itself.
    /// </summary>
    private CyneNia.Core.ProcessOptions Options => App.Settings.Process;

    private readonly ObservableCollection<QueueItem> _items = [];
    /// <summary>
    /// The tick handler stops this timer before awaiting the render, so each tick produces at most
    /// one render.
    /// </summary>
    private readonly DispatcherTimer _previewTimer = new() { Interval = TimeSpan.FromMilliseconds(260) };
    private readonly SemaphoreSlim _previewGate = new(1, 1);
    private List<QueueItem> _selectedAtOpen = [];
    /// <summary>
    /// Allows one fewer concurrent holder than the processor count, clamped to the range 1 to 4.
    /// For example, 8 cores give 4, and 2 cores or 1 core give 1.
    /// </summary>
    private readonly SemaphoreSlim _thumbGate = new(Math.Clamp(Environment.ProcessorCount - 1, 1, 4));

    public ProcessView()
    {
        InitializeComponent();

        QueueList.ItemsSource = _items;
        // Tiles are built in code (BuildTile) and flow in a wrapping panel.
        QueueList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildTile(), supportsRecycling: true);
        QueueList.ItemsPanel = WrapItemsPanel;
        // Any add, remove, move or reset of the queue refreshes the view state.
        _items.CollectionChanged += (_, _) => UpdateState();

        _previewTimer.Tick += async (_, _) =>
        {
            _previewTimer.Stop();
            await RenderPreviewAsync();
        };

        // Font picker: installed families only; falls back to a common family if the saved one is missing.
        var fonts = System.Linq.Enumerable.ToList(System.Linq.Enumerable
            .OrderBy(System.Linq.Enumerable.Distinct(
                System.Linq.Enumerable.Where(
                    System.Linq.Enumerable.Select(FontManager.Current.SystemFonts, f => f.Name),
                    n => !string.IsNullOrWhiteSpace(n) && !n.StartsWith(".")),
                StringComparer.OrdinalIgnoreCase),
                n => n, StringComparer.CurrentCultureIgnoreCase));
        // If the saved family is not installed, the first installed family from the preferred list
        // is used, otherwise the first installed font. With no fonts at all, the saved name is
        // kept.
        if (!fonts.Contains(Options.FontFamily, StringComparer.OrdinalIgnoreCase))
        {
            string[] preferred = ["Helvetica Neue", "Helvetica", "Arial", "Inter", "Ubuntu",
                "Cantarell", "Noto Sans", "DejaVu Sans", "Liberation Sans"];
            foreach (var p in preferred)
            {
                // Stores the installed spelling rather than the literal, so the casing matches a
                // combo item.
                if (fonts.Contains(p, StringComparer.OrdinalIgnoreCase)) { Options.FontFamily = fonts.First(f => f.Equals(p, StringComparison.OrdinalIgnoreCase)); break; }
            }
            if (!fonts.Contains(Options.FontFamily, StringComparer.OrdinalIgnoreCase) && fonts.Count > 0)
                Options.FontFamily = fonts[0];
        }
        FontCombo.ItemsSource = fonts;

        AttachOptions(Options);
        UpdateOutputFolder();
        UpdateState();

        // === layout ===
        SwQueue.IsCheckedChanged += OnLayoutTab;
        SwPreview.IsCheckedChanged += OnLayoutTab;
        SwSettings.IsCheckedChanged += OnLayoutTab;
        PvResult.IsCheckedChanged += (_, _) => SchedulePreview();
        PvOriginal.IsCheckedChanged += (_, _) => SchedulePreview();
        PresetCombo.SelectionChanged += OnPreset;
        BtnPreviewExpand.IsCheckedChanged += OnPreviewExpand;

        QueueList.SelectionChanged += OnSelectionChanged;
        QueueList.KeyDown += OnListKey;
        QueueList.DoubleTapped += OnListDoubleTapped;
        QueueList.SizeChanged += (_, _) => OnQueueListSize();
        // Tunnel routing lets the list see pointer presses and moves before its tiles handle them.
        // Releasing the pointer always drops any pending drag candidate.
        QueueList.AddHandler(PointerPressedEvent, OnListPointerPressed, RoutingStrategies.Tunnel);
        QueueList.AddHandler(PointerMovedEvent, OnListPointerMoved, RoutingStrategies.Tunnel);
        QueueList.AddHandler(PointerReleasedEvent, (_, _) => _dragCandidate = null, RoutingStrategies.Tunnel);

        // Double-tapping the preview toggles between the result view and the original view.
        PreviewImage.DoubleTapped += (_, _) =>
        {
            if (PvResult.IsChecked == true)
                PvOriginal.IsChecked = true;
            else
                PvResult.IsChecked = true;
        };

        EmptyState.PointerReleased += (_, _) => OnAddFiles(null, null);

        QueueCard.AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Bubble);
        QueueCard.AddHandler(DragDrop.DragLeaveEvent, OnDragLeave, RoutingStrategies.Bubble);
        QueueCard.AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Bubble);

        // Tunnel routing lets view-wide shortcuts run before the focused child handles the key.
        AddHandler(KeyDownEvent, OnViewKey, RoutingStrategies.Tunnel);

        SizeChanged += (_, _) => ApplyLayout();
        QueueCard.SizeChanged += (_, _) => ApplyToolbarLabels();
        PreviewCard.SizeChanged += (_, _) => BtnPreviewExpand.Tag = PreviewCard.Bounds.Width < 520 ? "icone" : null;

        HookEditor();
        // Must stay last, because OnLayoutTab does nothing until this flag is set.
        _ready = true;
    }

    private Window? Owner => TopLevel.GetTopLevel(this) as Window;

    /// <summary>
    /// Removing the handler before adding it leaves exactly one subscription, even if the same
    /// options object is attached again.
    /// </summary>
    private void AttachOptions(CyneNia.Core.ProcessOptions o)
    {
        o.PropertyChanged -= OnOptionChanged;
        o.PropertyChanged += OnOptionChanged;
        SettingsPanel.DataContext = o;
        UpdateNameExample();
        SchedulePreview();
    }

    private void OnOptionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        UpdateNameExample();
        // A null property name counts as an empty string, which is not in the set, so it still
        // schedules a preview.
        if (!NoPreviewProps.Contains(e.PropertyName ?? ""))
            SchedulePreview();

        // Only an AutoOrient change reloads thumbnails, and only for image sources.
        if (e.PropertyName == nameof(CyneNia.Core.ProcessOptions.AutoOrient))
            foreach (var it in _items.Where(i => i.Source.Kind == SourceKind.Image))
                LoadThumb(it);
    }

    // ============================================================ layout

    private void ApplyLayout()
    {
        // A non-positive width, as before the first measure, leaves the layout untouched.
        double w = Bounds.Width - 32;
        if (w <= 0) return;

        // For example, a width of 1000 gives w = 968, which is Medium with a 330-wide settings
        // column. At w of 1228 or more the mode is Wide, and at 1500 or more the settings column
        // is 380.
        var mode = w >= 1228 ? LayoutMode.Wide : w >= 868 ? LayoutMode.Medium : LayoutMode.Compact;
        double settingsW = w >= 1500 ? 380 : (w >= 1100 ? 350 : 330);

        // Medium shows settings in their own column and hides the settings tab. A checked settings
        // tab is therefore moved to the queue tab when entering Medium.
        if (mode != _layout && mode == LayoutMode.Medium)
            if (SwSettings.IsChecked == true) SwQueue.IsChecked = true;
        _layout = mode;

        LayoutSwitch.IsVisible = mode != LayoutMode.Wide;
        SwSettings.IsVisible = mode == LayoutMode.Compact;

        var cols = LayoutRoot.ColumnDefinitions;
        // The preview's row and spans are reset on every pass, because expanded mode changes them
        // below.
        Grid.SetRow(PreviewCard, 1);
        Grid.SetRowSpan(PreviewCard, 1);
        Grid.SetColumnSpan(PreviewCard, 1);

        switch (mode)
        {
            case LayoutMode.Wide:
                cols[0].Width = new GridLength(1.15, GridUnitType.Star);
                cols[1].Width = new GridLength(14);
                cols[2].Width = new GridLength(1, GridUnitType.Star);
                cols[3].Width = new GridLength(14);
                cols[4].Width = new GridLength(settingsW);
                cols[0].MinWidth = 320;
                cols[2].MinWidth = 260;
                Place(QueueCard, 0, true);
                Place(PreviewCard, 2, true);
                Place(SettingsScroll, 4, true);
                break;
            case LayoutMode.Medium:
                cols[0].Width = new GridLength(1, GridUnitType.Star);
                cols[1].Width = new GridLength(0);
                cols[2].Width = new GridLength(0);
                cols[3].Width = new GridLength(14);
                cols[4].Width = new GridLength(settingsW);
                cols[0].MinWidth = 0;
                cols[2].MinWidth = 0;
                // In Medium, the queue and preview share column 0, and SwPreview decides which one
                // is shown.
                Place(QueueCard, 0, SwPreview.IsChecked != true);
                Place(PreviewCard, 0, SwPreview.IsChecked == true);
                Place(SettingsScroll, 4, true);
                break;
            // In Compact, all three cards sit in column 0, and the checked tab decides which one
            // is visible.
            default:
                cols[0].Width = new GridLength(1, GridUnitType.Star);
                cols[1].Width = new GridLength(0);
                cols[2].Width = new GridLength(0);
                cols[3].Width = new GridLength(0);
                cols[4].Width = new GridLength(0);
                cols[0].MinWidth = 0;
                cols[2].MinWidth = 0;
                Place(QueueCard, 0, SwQueue.IsChecked == true);
                Place(PreviewCard, 0, SwPreview.IsChecked == true);
                Place(SettingsScroll, 0, SwSettings.IsChecked == true);
                break;
        }

        // Expanded preview overrides
        bool expanded = _expanded;
        ActionBar.IsVisible = !expanded;
        ExpandedNav.IsVisible = expanded;
        // When expanded, the preview covers all three rows and five columns, and the other cards
        // and the layout switch are hidden regardless of mode.
        if (expanded)
        {
            Grid.SetRow(PreviewCard, 0); Grid.SetRowSpan(PreviewCard, 3); Grid.SetColumnSpan(PreviewCard, 5);
            Grid.SetColumn(PreviewCard, 0);
            PreviewCard.IsVisible = true;
            QueueCard.IsVisible = false;
            SettingsScroll.IsVisible = false;
            LayoutSwitch.IsVisible = false;
            UpdateExpandedPos();
        }

        LblCancel.IsVisible = w >= 700;
        ApplyToolbarLabels();
    }

    /// <summary>
    /// Sets the column and visibility together, so every card gets both on each layout pass.
    /// </summary>
    private static void Place(Control el, int column, bool visible)
    {
        Grid.SetColumn(el, column);
        el.IsVisible = visible;
    }

    private bool _ready;

    private void OnLayoutTab(object? sender, RoutedEventArgs e)
    {
        // Unchecking the previous radio also raises this event. Only the newly checked one re-runs
        // the layout.
        if (!_ready || sender is not RadioButton { IsChecked: true }) return;
        ApplyLayout();
        if (SwPreview.IsChecked == true) SchedulePreview();
    }

    // Toolbar buttons keep the icon, losing the text as space runs out
    private void ApplyToolbarLabels()
    {
        double cardW = QueueCard.Bounds.Width;
        if (cardW <= 0) return;
        foreach (var btn in QueueToolbar.Children.OfType<Button>())
        {
            // Only buttons whose content is a StackPanel with at least two children are affected.
            // The second child is hidden when the card is narrower than 760.
            if (btn.Content is StackPanel sp && sp.Children.Count > 1)
                sp.Children[1].IsVisible = cardW >= 760;
        }
        LblFolder.IsVisible = cardW >= 470;
        LblAdd.IsVisible = cardW >= 390;
    }

    private void OnQueueListSize()
    {
        const double spacing = 14, pad = 4;
        // Subtracts the item spacing twice plus the padding, 32 in all.
        double listW = QueueList.Bounds.Width - spacing - pad - spacing;
        if (listW <= 0) return;

        // This starts from about 225 per column and drops columns while tiles fall under 110. For
        // example, listW 230 gives 2 columns and a 90 tile, so it falls back to 1 column and a 205
        // tile, which is clamped to 200.
        int cols = Math.Max(1, (int)Math.Ceiling(listW / 225.0));
        double tile = Math.Floor(listW / cols - 25);
        while (tile < 110 && cols > 1)
        {
            cols--;
            tile = Math.Floor(listW / cols - 25);
        }
        tile = Math.Clamp(tile, 96, 200);
        // A change of 0.5 or less is ignored, so tiny width jitter does not reset the property and
        // re-layout every tile.
        if (Math.Abs(tile - TileSize) > 0.5) TileSize = tile;
    }
}
