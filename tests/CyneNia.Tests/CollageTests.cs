using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using CyneNia.Core;
using CyneNia.Views;
using SkiaSharp;
using Xunit;

namespace CyneNia.Tests;

/// <summary>"Juntar imagens": the collage editor and the sheet rules it rests on.</summary>
public class CollageTests
{
    // ---------- helpers ----------

    static readonly (byte R, byte G, byte B) Red = (200, 40, 40), Green = (40, 160, 40), Blue = (40, 40, 200);

    static string Photo(string dir, string name, int w, int h, (byte R, byte G, byte B) c)
    {
        using var bmp = new SKBitmap(w, h);
        bmp.Erase(new SKColor(c.R, c.G, c.B));
        using var data = bmp.Encode(SKEncodedImageFormat.Png, 100);
        var path = Path.Combine(dir, name);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    static Buf Solid(int w, int h, (byte R, byte G, byte B) c)
    {
        var px = new byte[w * h * 4];
        for (int i = 0; i < px.Length; i += 4) { px[i] = c.B; px[i + 1] = c.G; px[i + 2] = c.R; px[i + 3] = 255; }
        return new Buf(px, w, h);
    }

    static bool Near(SKColor p, (byte R, byte G, byte B) c, int tol = 20) =>
        Math.Abs(p.Red - c.R) <= tol && Math.Abs(p.Green - c.G) <= tol && Math.Abs(p.Blue - c.B) <= tol;

    // ---------- the job through the page ----------

    [AvaloniaFact]
    public async Task Three_queued_photos_join_into_a_black_spaced_grid_that_enters_the_queue()
    {
        App.Settings.OutputRoot = Path.Combine(TestApp.Root, "saida-colagem");
        App.Settings.Collage = new CollageOptions();
        var dir = Directory.CreateDirectory(Path.Combine(TestApp.Root, "colagem-fotos")).FullName;
        var files = new[] { Photo(dir, "a.png", 800, 600, Red), Photo(dir, "b.png", 600, 900, Green), Photo(dir, "c.png", 1200, 800, Blue) };

        var w = new MainWindow(Array.Empty<string>()) { Width = 1400, Height = 900 };
        w.Show();
        var page = Find<ProcessView>(w, "ProcessPage");
        var list = Find<ListBox>(page, "QueueList");
        var col = Find<CollageEditor>(page, "Collage");
        var canvas = Find<CollageCanvas>(col, "ColCanvas");
        page.AddPaths(files);
        await WaitFor(() => list.ItemCount == 3);
        var sources = list.Items.Cast<QueueItem>().ToList();

        // J on the queue opens the collage on the selection.
        list.SelectAll();
        list.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.J });
        await WaitFor(() => col.IsOpen && canvas.Spec != null && !Find<Border>(col, "Busy").IsVisible);

        // Through "Lado a lado" to "Grade": the sheet follows the card just checked.
        Find<RadioButton>(col, "LayHorizontal").IsChecked = true;
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(CollageLayout.Horizontal, canvas.Spec!.Layout);
        Assert.False(Find<StackPanel>(col, "ColumnsPanel").IsVisible);
        Find<RadioButton>(col, "LayGrid").IsChecked = true;
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(CollageLayout.Grid, canvas.Spec!.Layout);
        Assert.True(Find<StackPanel>(col, "ColumnsPanel").IsVisible);
        Find<TextBox>(col, "ColumnsBox").Text = "2";
        Find<TextBox>(col, "GapBox").Text = "10";
        Click(col.GetLogicalDescendants().OfType<Button>().First(b => b.Tag as string == "#000000"));
        Dispatcher.UIThread.RunJobs();
        var spec = canvas.Spec!;
        string boxW = Find<TextBox>(col, "WidthBox").Text!, boxH = Find<TextBox>(col, "HeightBox").Text!;
        Assert.Equal(("1610", "1210"), (boxW, boxH));

        Click(Find<Button>(col, "BtnCreate"));
        await WaitFor(() => list.ItemCount == 4);
        Assert.False(col.IsOpen);

        // The new item sits where the first source was, the sources stay.
        var made = (QueueItem)list.Items[0]!;
        Assert.Equal("Colagem · 3", made.Badge);
        Assert.Equal(sources, list.Items.Cast<QueueItem>().Skip(1));
        Assert.Equal(Path.Combine(App.Settings.OutputRoot, "colagens"), Path.GetDirectoryName(made.Source.Path));
        Assert.Matches(@"^colagem_\d{8}_\d{6}\.jpg$", made.Name);

        // The file has the size of the boxes and the photos where the sheet placed them.
        using var outBmp = SKBitmap.Decode(made.Source.Path);
        Assert.Equal((int.Parse(boxW), int.Parse(boxH)), (outBmp.Width, outBmp.Height));
        var want = new[] { Red, Green, Blue };
        int k = 0;
        for (int r = 0; r < spec.Rows.Count; r++)
            for (int c = 0; c < spec.Rows[r].Cells.Count; c++, k++)
            {
                var cell = spec.CellRect(r, c, 0, 0, 1);
                Assert.True(Near(outBmp.GetPixel((int)(cell.X + cell.W / 2), (int)(cell.Y + cell.H / 2)), want[k]));
            }
        Assert.True(Near(outBmp.GetPixel(805, 300), (0, 0, 0)));     // the spacing between the first two
        Assert.True(Near(outBmp.GetPixel(900, 300), (0, 0, 0)));     // beside the tall photo, not filled
        Assert.True(Near(outBmp.GetPixel(300, 605), (0, 0, 0)));     // the spacing between the rows

        // The choices are kept, and a new window does not replace them with its boxes' defaults.
        var saved = AppSettings.Load().Collage;
        Assert.Equal((CollageLayout.Grid, 10, "#000000"), (saved.Layout, saved.Gap, saved.Background));
        var again = new MainWindow(Array.Empty<string>());
        again.Show();
        Dispatcher.UIThread.RunJobs();
        Assert.Equal((10, "#000000"), (App.Settings.Collage.Gap, App.Settings.Collage.Background));
        again.Close();
        w.Close();
        App.Settings.OutputRoot = "";
    }

    // ---------- the rules it rests on ----------

    static readonly List<(int W, int H)> Three = new() { (800, 600), (600, 900), (1200, 800) };

    [Fact]
    public void Build_sizes_each_layout_from_the_photos_with_spacing_and_margin()
    {
        // Empilhar: the median width; each row as tall as its photo at that width.
        var v = CollageSpec.Build(CollageLayout.Vertical, 2, Three, gap: 10, margin: 20);
        Assert.Equal((840, 2393), (v.OutWidth, v.OutHeight));
        double[] rowH = { 600, 1200, 533.3 };
        for (int r = 0; r < 3; r++) Assert.InRange(v.RowRect(r, 0, 0, 1).H - rowH[r], -0.5, 0.5);
        Assert.InRange(v.RowRect(1, 0, 0, 1).Y, 629.5, 630.5);

        // Lado a lado: the median height; each cell as wide as its photo at that height.
        var h = CollageSpec.Build(CollageLayout.Horizontal, 2, Three, gap: 10);
        Assert.Equal((2820, 800), (h.OutWidth, h.OutHeight));
        Assert.Equal(1, h.Rows[0].Widths.Sum(), 9);
        Assert.Equal(1077.0, Math.Round(h.CellRect(0, 1, 0, 0, 1).X));

        // Grade: five in two columns is three rows, the last one cell across; columns never exceed the photos.
        var g = CollageSpec.Build(CollageLayout.Grid, 2, Three.Concat(Three.Take(2)).ToList());
        Assert.Equal(new[] { 2, 2, 1 }, g.Rows.Select(r => r.Cells.Count));
        Assert.Equal(1, g.Rows[2].Widths[0]);
        Assert.Equal(4, g.Rows[2].Cells[0].Image);
        Assert.Single(CollageSpec.Build(CollageLayout.Grid, 9, Three).Rows);

        // Too long a stack shrinks to the longest side allowed, spacing included.
        var tall = CollageSpec.Build(CollageLayout.Vertical, 1, Enumerable.Repeat((1000, 3000), 10).ToList(), gap: 10, maxSide: 12000);
        Assert.InRange(tall.OutHeight, 11999, 12000);
    }

    [Fact]
    public void Divider_moves_keep_the_pair_sum_and_never_shrink_a_slot_away()
    {
        var v = CollageSpec.Build(CollageLayout.Vertical, 2, Three);
        double a = v.Rows[0].Height, b = v.Rows[1].Height;
        v.MoveRowDivider(0, a, b, 0.1);
        Assert.Equal(a + 0.1, v.Rows[0].Height, 9);
        Assert.Equal(a + b, v.Rows[0].Height + v.Rows[1].Height, 9);
        v.MoveRowDivider(0, a, b, 5);
        Assert.Equal(CollageSpec.MinFraction, v.Rows[1].Height, 9);
        Assert.Equal(1, v.Rows.Sum(r => r.Height), 9);

        var h = CollageSpec.Build(CollageLayout.Horizontal, 2, Three);
        double c = h.Rows[0].Widths[1], d = h.Rows[0].Widths[2];
        h.MoveColDivider(0, 1, c, d, -5);
        Assert.Equal(CollageSpec.MinFraction, h.Rows[0].Widths[1], 9);
        Assert.Equal(1, h.Rows[0].Widths.Sum(), 9);

        // Sixty photos stacked: each slot is already under the minimum, and a drag still keeps the sum.
        var many = CollageSpec.Build(CollageLayout.Vertical, 1, Enumerable.Repeat((800, 600), 60).ToList());
        double s = many.Rows[0].Height + many.Rows[1].Height;
        many.MoveRowDivider(0, many.Rows[0].Height, many.Rows[1].Height, 0.01);
        Assert.Equal(s, many.Rows[0].Height + many.Rows[1].Height, 9);
        Assert.Equal(1, many.Rows.Sum(r => r.Height), 9);
        // The same across a strip of sixty.
        var strip = CollageSpec.Build(CollageLayout.Horizontal, 1, Enumerable.Repeat((600, 800), 60).ToList());
        var ws = strip.Rows[0].Widths; double t = ws[0] + ws[1];
        strip.MoveColDivider(0, 0, ws[0], ws[1], 0.01);
        Assert.Equal(t, ws[0] + ws[1], 9);
    }

    [Fact]
    public void A_cell_clamps_zoom_and_pan_so_a_filled_cell_stays_covered_and_a_whole_image_stays_inside()
    {
        var rect = new RectD(0, 0, 200, 100);
        var spec = new CollageSpec { Fill = true };
        var cell = new CollageCell { Zoom = 0.5, OffX = 0.3, OffY = 0.9 };
        spec.ClampCell(cell, 400, 400, rect);
        Assert.Equal((1.0, 0.0, 0.25), (cell.Zoom, cell.OffX, cell.OffY));

        cell.Zoom = 10; cell.OffX = -1; cell.OffY = 1;
        var (sc, left, top) = spec.Place(cell, 400, 400, rect);
        Assert.Equal(CollageSpec.MaxZoom, cell.Zoom);
        // Panned as far as allowed: the image's right and top edges sit on the cell's, never inside.
        Assert.Equal(rect.Right, left + 400 * sc, 6);
        Assert.Equal(rect.Y, top, 6);

        // "Preencher" off: the whole image is shown and a pan keeps it inside the cell.
        spec.Fill = false;
        var whole = new CollageCell { OffX = 1 };
        (sc, left, top) = spec.Place(whole, 400, 400, rect);
        Assert.Equal(100, 400 * sc, 9);
        Assert.Equal(rect.Right, left + 400 * sc, 9);
        Assert.Equal(0, top, 9);
    }

    [Fact]
    public void Render_draws_each_photo_in_its_cell_on_the_background_colour()
    {
        var spec = CollageSpec.Build(CollageLayout.Horizontal, 1, new List<(int, int)> { (100, 100), (200, 100) },
            gap: 10, margin: 5, background: "#2040C0");
        Assert.Equal((320, 110), (spec.OutWidth, spec.OutHeight));
        var imgs = new[] { Solid(100, 100, Red), Solid(200, 100, Green) };
        var o = spec.Render(i => imgs[i]);
        (byte R, byte G, byte B) At(int x, int y) { int i = (y * o.W + x) * 4; return (o.Px[i + 2], o.Px[i + 1], o.Px[i]); }
        Assert.Equal(((byte)0x20, (byte)0x40, (byte)0xC0), At(2, 2));       // margin
        Assert.Equal(((byte)0x20, (byte)0x40, (byte)0xC0), At(110, 50));    // spacing
        Assert.Equal(Red, At(55, 55));
        Assert.Equal(Green, At(215, 55));
        Assert.Equal(Green, At(314, 104));
        Assert.Equal(((byte)0x20, (byte)0x40, (byte)0xC0), At(317, 107));
    }
}
