/*
 * Shows the outcome of a batch run: Show takes a BatchSummary and fills the title, status icon,
 * summary line, error list and a collection of successful outputs bound to the list. Thumbnails
 * for those outputs are decoded in the background, throttled by a shared semaphore. Size changes
 * of the control and of the list redo the header layout and the tile size. Buttons open the output
 * folder, archive or PDF, a double-tap opens a viewer over all outputs, and closing hides the view
 * and raises CloseRequested.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using CyneNia.Core;

namespace CyneNia.Views;

public partial class ResultsView : UserControl
{
    public static readonly StyledProperty<double> TileSizeProperty =
        AvaloniaProperty.Register<ResultsView, double>(nameof(TileSize), 150);

    public double TileSize { get => GetValue(TileSizeProperty); set => SetValue(TileSizeProperty, value); }

    public event System.EventHandler? CloseRequested;

    private readonly ObservableCollection<ResultItem> _items = new();
    private BatchSummary? _summary;
    /// <summary>
    /// Caps concurrent thumbnail decodes at processor count minus one, kept between 1 and 4; 8
    /// processors give 4 and 2 processors give 1.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(System.Math.Clamp(System.Environment.ProcessorCount - 1, 1, 4));

    private MainWindow Main => MainWindow.Instance!;

    public ResultsView()
    {
        InitializeComponent();
        ResultList.ItemsSource = _items;
        SizeChanged += (_, _) => ApplyLayout();
        ResultList.SizeChanged += (_, _) => OnListSize();
        ResultList.DoubleTapped += OnItemDoubleTapped;
    }

    private void ApplyLayout()
    {
        // Below 980 wide the header buttons move to their own row, spanning all three columns and
        // left-aligned.
        bool narrow = Bounds.Width < 980;
        Grid.SetRow(HeaderButtons, narrow ? 1 : 0);
        Grid.SetColumn(HeaderButtons, narrow ? 0 : 2);
        Grid.SetColumnSpan(HeaderButtons, narrow ? 3 : 1);
        HeaderButtons.HorizontalAlignment = narrow ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        HeaderButtons.Margin = narrow ? new Avalonia.Thickness(0, 12, 0, 0) : new Avalonia.Thickness(12, 0, 0, 0);
    }

    private void OnListSize()
    {
        // With a list 744 wide, avail is 700, n is ceil(700/235)=3 and size is
        // floor(233.3-25)=208, which passes the 120 check and the 100-210 clamp; columns are
        // dropped while tiles would be under 120.
        double avail = ResultList.Bounds.Width - 20 - 10 - 14;
        if (avail <= 0) return;
        const double pitch = 235;
        int n = System.Math.Max(1, (int)System.Math.Ceiling(avail / pitch));
        double size = System.Math.Floor(avail / n - 25);
        while (size < 120 && n > 1) { n--; size = System.Math.Floor(avail / n - 25); }
        size = System.Math.Clamp(size, 100, 210);
        // The 0.5 tolerance skips reassigning TileSize for sub-pixel changes.
        if (System.Math.Abs(size - TileSize) > 0.5) TileSize = size;
    }

    public void Show(BatchSummary s)
    {
        _summary = s;
        // Clearing first makes each call replace the previous batch instead of appending to it.
        _items.Clear();
        int ok = s.Items.Count(i => i.Ok);
        if (s.Canceled) { TitleText.Text = "Processamento cancelado"; SetStatus("x", "Warning", "WarningSoft"); }
        else if (s.Errors > 0) { TitleText.Text = ok > 0 ? "Concluído com avisos" : "Não foi possível processar"; SetStatus("warning", ok > 0 ? "Warning" : "Danger", ok > 0 ? "WarningSoft" : "DangerSoft"); }
        else { TitleText.Text = "Processamento concluído"; SetStatus("success", "Success", "SuccessSoft"); }
        SummaryText.Text = $"{ok} arquivo{(ok == 1 ? "" : "s")} • {BatchRunner.FormatBytes(s.TotalBytes)} • {s.Elapsed.TotalSeconds:0.0} s • {s.Folder}";
        // A button appears only when its path is set and the file still exists on disk.
        BtnZip.IsVisible = s.ZipPath != null && File.Exists(s.ZipPath);
        BtnPdf.IsVisible = s.PdfPath != null && File.Exists(s.PdfPath);
        var errors = s.Items.Where(i => !i.Ok).Select(i => "• " + i.SourceName + ": " + i.Error).ToList();
        ErrorsBox.IsVisible = errors.Count > 0;
        ErrorsTitle.Text = $"{errors.Count} item(ns) com falha";
        ErrorsList.ItemsSource = errors;
        foreach (var r in s.Items.Where(i => i.Ok))
        {
            var item = new ResultItem { Path = r.OutputPath, Name = r.Name, Detail = $"{r.Width} × {r.Height} • {BatchRunner.FormatBytes(r.Size)}" };
            _items.Add(item);
            // Started without awaiting, so tiles appear at once and their thumbnails fill in as
            // decoding finishes.
            LoadThumb(item);
        }
        IsVisible = true;
    }

    private void SetStatus(string icon, string fg, string bg)
    {
        StatusIcon.Kind = icon;
        if (Main != null) { StatusIcon.Foreground = Main.Brush(fg); StatusHost.Background = Main.Brush(bg); }
    }

    private async void LoadThumb(ResultItem item)
    {
        // The finally releases the slot even on failure, and errors are only logged because an
        // exception leaving this async void method would reach no caller.
        await _gate.WaitAsync();
        try
        {
            var buf = await Task.Run(() => ImageEngine.DecodeBytes(File.ReadAllBytes(item.Path), 300, false, 0));
            item.Thumb = UiImage.ToBitmap(buf);
        }
        catch (System.Exception ex) { Log.Write("Miniatura do resultado", ex); }
        finally { _gate.Release(); }
    }

    private void OnOpenFolder(object? sender, RoutedEventArgs e) => Shell.Open(_summary?.Folder);
    private void OnOpenZip(object? sender, RoutedEventArgs e) => Shell.ShowInFolder(_summary?.ZipPath);
    private void OnOpenPdf(object? sender, RoutedEventArgs e) => Shell.Open(_summary?.PdfPath);
    private void OnClose(object? sender, RoutedEventArgs e) { IsVisible = false; CloseRequested?.Invoke(this, System.EventArgs.Empty); }

    private void OnItemDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (ResultList.SelectedItem is not ResultItem item) return;
        // The viewer gets every output path and starts at the selected one; IndexOf returns the
        // first matching path.
        var list = _items.Select(i => i.Path).ToList();
        var win = new ViewerWindow(list, list.IndexOf(item.Path));
        if (TopLevel.GetTopLevel(this) is Window owner) win.Show(owner); else win.Show();
    }
}
