/*
 * Tests the image editor at two levels. One headless test drives the main window: it queues a
 * synthetic photo of a tilted sheet, opens the editor by keyboard, checks the enhancement tab,
 * detects and applies a perspective crop, makes a right-to-left cut and processes the results. The
 * other tests call CropSpec, PixelOps and PixelTransforms directly on images built in memory,
 * checking crop shape rules, rotation, piece order, perspective warping against a homography
 * computed here, page detection and the enhancement filter.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.LogicalTree;
using CyneNia.Core;
using CyneNia.Views;
using SkiaSharp;
using Xunit;

namespace CyneNia.Tests;

/// <summary>The image editor: crop, perspective, page detection, cuts and "texto nítido".</summary>
public class EditorTests
{
    // ---------- helpers ----------

    static readonly (double X, double Y)[] Sheet = { (300, 120), (930, 200), (860, 800), (230, 720) };

    /// <summary>
    /// A point is inside when the 2D cross product of each edge with the vector to the point is not
    /// negative. With y pointing down, that is the inside for corners listed TL, TR, BR, BL; a
    /// point on an edge counts as inside.
    /// </summary>
    static bool InQuad((double X, double Y)[] q, double x, double y)
    {
        for (int i = 0; i < 4; i++)
        {
            // The modulo closes the quad: the last edge runs from corner 3 back to corner 0.
            var a = q[i]; var b = q[(i + 1) % 4];
            if ((b.X - a.X) * (y - a.Y) - (b.Y - a.Y) * (x - a.X) < 0) return false;
        }
        return true;
    }

    /// <summary>1200×900 photo of a white sheet, tilted, on a dark table; the left half of the
    /// sheet has a grey band so halves can be told apart.</summary>
    static string WriteSheetPhoto(string path)
    {
        // Unpremultiplied BGRA, so the colours passed to SetPixel are stored as given.
        using var bmp = new SKBitmap(new SKImageInfo(1200, 900, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        // Each pixel is tested at its centre, x+0.5 and y+0.5.
        for (int y = 0; y < 900; y++)
            for (int x = 0; x < 1200; x++)
                bmp.SetPixel(x, y, InQuad(Sheet, x + 0.5, y + 0.5) ? new SKColor(240, 240, 236) : new SKColor(60, 45, 35));
        using var data = bmp.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    /// <summary>
    /// Opaque image with equal B, G and R, so any one channel stands for the grey level.
    /// </summary>
    static Buf Gray(int w, int h, Func<int, int, byte> f)
    {
        var px = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = (y * w + x) * 4; byte v = f(x, y);
                px[i] = px[i + 1] = px[i + 2] = v; px[i + 3] = 255;
            }
        return new Buf(px, w, h);
    }

    /// <summary>
    /// Averages byte 0 (blue) over the pixels where the predicate holds; for Gray images this
    /// equals the grey level.
    /// </summary>
    static double Mean(Buf b, Func<int, int, bool> where)
    {
        double s = 0; int n = 0;
        for (int y = 0; y < b.H; y++) for (int x = 0; x < b.W; x++) if (where(x, y)) { s += b.Px[(y * b.W + x) * 4]; n++; }
        return s / n;
    }

    /// <summary>
    /// Matches a button whose content is the text itself or holds a TextBlock with it; First throws
    /// when none matches.
    /// </summary>
    static Button ButtonWith(Control root, string text) => root.GetLogicalDescendants().OfType<Button>()
        .First(b => b.Content is string s ? s == text : b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text));

    // ---------- the job through the page ----------

    [AvaloniaFact]
    public async Task Editor_opens_detects_the_page_applies_and_cuts_through_the_page()
    {
        var w = new MainWindow(Array.Empty<string>()) { Width = 1400, Height = 900 };
        w.Show();
        var page = Find<ProcessView>(w, "ProcessPage");
        var list = Find<ListBox>(page, "QueueList");
        var ed = Find<ImageEditor>(page, "Editor");
        var canvas = Find<EditCanvas>(ed, "EdCanvas");
        // Every ImageEngine.Process call below uses these options.
        var o = App.Settings.Process.Clone(); o.Mode = FitMode.CompressOnly;
        page.AddPaths(new[] { WriteSheetPhoto(Path.Combine(TestApp.Root, "sheet.png")) });
        // Waits for the item to be queued and selected, since the key presses act on the
        // selection.
        await WaitFor(() => list.ItemCount == 1 && list.SelectedItem != null);
        var item = (QueueItem)list.SelectedItem!;
        // Loaded means open, image set and busy cover hidden, the state each tab check needs.
        bool Loaded() => ed.IsOpen && canvas.Image != null && !Find<Border>(ed, "Busy").IsVisible;
        // Canvas centre in window coordinates, where MouseDown and MouseUp expect their points.
        Point Centre() => canvas.TranslatePoint(new Point(canvas.Bounds.Width / 2, canvas.Bounds.Height / 2), w)!.Value;

        // T opens on "Texto nítido"; a click on the canvas there adds no cut lines.
        list.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.T });
        await WaitFor(Loaded);
        Assert.True(Find<RadioButton>(ed, "TabEnhance").IsChecked);
        Assert.True(Find<StackPanel>(ed, "PanelEnhance").IsVisible);
        // A click in the enhancement tab must not place cut lines.
        w.MouseDown(Centre(), MouseButton.Left); w.MouseUp(Centre(), MouseButton.Left);
        Assert.Empty(canvas.VCuts); Assert.Empty(canvas.HCuts);

        // Switching the effect off, then picking "Antes" while a preview renders (held at the editor's gate): the busy cover goes.
        var busy = Find<Border>(ed, "Busy"); var info = Find<TextBlock>(ed, "InfoText");
        // Reads the editor's private static semaphore by reflection; CurrentCount 1 means no
        // render holds it.
        var gate = (SemaphoreSlim)typeof(ImageEditor).GetField("Work", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        Find<CheckBox>(ed, "ChkEnhance").IsChecked = false;
        // Waits for the gate to be free too, so no render is mid-flight when the test takes it.
        await WaitFor(() => info.Text == "Texto nítido desligado" && gate.CurrentCount == 1);
        Assert.False(busy.IsVisible);
        // While the test holds the gate, the preview started by the next line cannot complete,
        // which keeps the busy cover up until "Antes" is chosen.
        await gate.WaitAsync();
        Find<CheckBox>(ed, "ChkEnhance").IsChecked = true;
        await WaitFor(() => busy.IsVisible);
        Find<RadioButton>(ed, "ShowBefore").IsChecked = true;
        await WaitFor(() => info.Text == "Antes (sem o efeito)");
        Assert.False(busy.IsVisible);
        // Lets the held render run, and the next line waits until it has let go.
        gate.Release();
        await WaitFor(() => gate.CurrentCount == 1);

        // "Recortar": detect the page, apply (without the enhancement).
        Find<RadioButton>(ed, "TabCrop").IsChecked = true;
        Assert.True(Find<StackPanel>(ed, "PanelCrop").IsVisible);
        Assert.False(Find<StackPanel>(ed, "PanelEnhance").IsVisible);
        ButtonWith(ed, "Detectar página").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Detection has finished once the crop is no longer the full image.
        await WaitFor(() => !canvas.Crop.IsFullImage);
        for (int k = 0; k < 4; k++)
        {
            // Points are read through Corners because extra points may sit between corners; the
            // normalised values are scaled back by 1200×900 and must lie within 3 px of Sheet.
            var p = canvas.Crop.Points[canvas.Crop.Corners[k]];
            Assert.InRange(p.X * 1200 - Sheet[k].X, -3, 3);
            Assert.InRange(p.Y * 900 - Sheet[k].Y, -3, 3);
        }
        Assert.Contains("Perspectiva", Find<TextBlock>(ed, "InfoText").Text);
        // The enhancement is off before applying, so the brightness check below measures the crop
        // alone.
        Find<CheckBox>(ed, "ChkEnhance").IsChecked = false;
        ButtonWith(ed, "Aplicar").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Apply closes the editor right away and leaves one crop step on the source.
        Assert.False(ed.IsOpen);
        Assert.Single(item.Source.Steps);
        Assert.True(item.HasEdits);
        var res = ImageEngine.Process(item.Snapshot(), o, 0).Image;
        // Upright sheet alone: the size of its sides, and no table left in it.
        Assert.InRange(res.W, 625, 645); Assert.InRange(res.H, 595, 612);
        // Paper has blue 236 and the table blue 35, so a blue mean above 230 leaves almost no
        // table.
        Assert.True(Mean(res, (_, _) => true) > 230);

        // "Cortes": one vertical cut, right to left: two parts, right half first.
        list.SelectedItem = item;
        list.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.D });
        await WaitFor(Loaded);
        Assert.True(Find<RadioButton>(ed, "TabCuts").IsChecked);
        // In the cuts tab, the same click at the centre adds one vertical cut.
        w.MouseDown(Centre(), MouseButton.Left); w.MouseUp(Centre(), MouseButton.Left);
        Assert.Single(canvas.VCuts);
        Find<CheckBox>(ed, "ChkRtl").IsChecked = true;
        ButtonWith(ed, "Aplicar").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The single item is now two parts in the queue.
        var parts = list.Items.Cast<QueueItem>().ToList();
        Assert.Equal(2, parts.Count);
        Assert.Equal("Parte 1/2", parts[0].Badge);
        var right = parts[0].Source.Steps[^1]; var left = parts[1].Source.Steps[^1];
        Assert.True(right.TL.X > left.TL.X);
        // The cut at the canvas centre starts the right part at half the width.
        Assert.Equal(0.5, right.TL.X, 2);
        var a = ImageEngine.Process(parts[0].Snapshot(), o, 0).Image;
        var b = ImageEngine.Process(parts[1].Snapshot(), o, 1).Image;
        // The two widths add up to the whole within one pixel of rounding.
        Assert.InRange(a.W + b.W, res.W - 1, res.W + 1);
        w.Close();
    }

    // ---------- the rules it rests on ----------

    [Fact]
    public void CropSpec_points_corners_and_shapes()
    {
        var full = CropSpec.Full();
        Assert.True(full.IsValid && full.IsAxisRect && full.IsFullImage);
        // Rect takes x, y, width, height, so BR is (0.1+0.5, 0.2+0.3).
        var r = CropSpec.Rect(0.1, 0.2, 0.5, 0.3);
        Assert.True(r.IsAxisRect); Assert.False(r.IsFullImage);
        Assert.Equal(0.6, r.BR.X, 9); Assert.Equal(0.5, r.BR.Y, 9);

        // A point dragged out of the top edge: corners keep pointing at the same points.
        var q = CropSpec.Full();
        // Inserting at index 1 shifts the later points, so the corner indices after it become 2,
        // 3, 4.
        q.InsertPoint(1, new Pt(0.5, 0.1));
        Assert.Equal(new[] { 0, 2, 3, 4 }, q.Corners);
        Assert.Equal(new Pt(1, 0), q.TR);
        Assert.True(q.IsCorner(2)); Assert.False(q.IsCorner(1));
        Assert.False(q.IsAxisRect);
        Assert.NotEqual(CropSpec.Full().Key(), q.Key());
        var copy = q.Clone();
        // Removing a corner leaves the points unchanged; only the inserted point can be removed.
        q.RemovePoint(0);                 // a corner stays
        Assert.Equal(5, q.Points.Count);
        q.RemovePoint(1);
        Assert.Equal(new[] { 0, 1, 2, 3 }, q.Corners);
        Assert.True(q.IsFullImage);
        Assert.Equal(5, copy.Points.Count);   // the clone is its own

        // A zero width makes the crop invalid.
        Assert.False(CropSpec.Rect(0.2, 0.2, 0, 0.5).IsValid);
        Assert.Equal(new Pt(1, 0), Pt.Clamp(new Pt(1.4, -0.2)));
    }

    [Fact]
    public void CropSpec_follows_a_clockwise_turn_of_its_image()
    {
        // A gradient in both directions, so any misplaced pixel changes the bytes compared below.
        var img = Gray(40, 30, (x, y) => (byte)(x * 6 + y));
        var spec = CropSpec.Rect(0.25, 0.1, 0.5, 0.4);
        // Turning the crop with the image must equal cropping first and turning the result.
        var turned = spec.Clone(); turned.RotateCW();
        var a = PixelTransforms.ApplyCrop(PixelTransforms.Rotate90CW(img), turned);
        var b = PixelTransforms.Rotate90CW(PixelTransforms.ApplyCrop(img, spec));
        Assert.Equal((b.W, b.H), (a.W, a.H));
        Assert.Equal(b.Px, a.Px);
        var four = spec.Clone(); for (int i = 0; i < 4; i++) four.RotateCW();
        Assert.Equal(spec.Key(), four.Key());

        // The source remembers it: a crop step turns with the item.
        var src = new SourceRef { Path = "x.png" };
        src.Steps.Add(spec.Clone());
        // The two turns cancel out, and the stored crop step follows them back to its key.
        src.Rotate(true); src.Rotate(false);
        Assert.Equal(spec.Key(), src.Steps[0].Key());
    }

    [Fact]
    public void Pieces_come_in_reading_order()
    {
        // Pieces are (X, Y, W, H) fractions; no cuts give the whole image.
        Assert.Equal(new[] { (0.0, 0.0, 1.0, 1.0) }, PixelOps.Pieces([], [], false));
        var ltr = PixelOps.Pieces([0.5], [], false);
        Assert.Equal(new[] { (0.0, 0.0, 0.5, 1.0), (0.5, 0.0, 0.5, 1.0) }, ltr);
        var rtl = PixelOps.Pieces([0.5], [], true);
        Assert.Equal(0.5, rtl[0].X);
        // Rows top to bottom; unsorted cuts; a cut at the edge doesn't count.
        var grid = PixelOps.Pieces([0.6, 0.3, 0.001], [0.5, 0.999], false);
        Assert.Equal(6, grid.Count);
        Assert.Equal((0.3, 0.0), (grid[1].X, grid[1].Y));
        Assert.Equal((0.0, 0.5), (grid[3].X, grid[3].Y));
        // Right to left reverses the columns within each row only: piece 3 is the rightmost of the
        // second row.
        var gridRtl = PixelOps.Pieces([0.3, 0.6], [0.5], true);
        Assert.Equal((0.6, 0.0), (gridRtl[0].X, gridRtl[0].Y));
        Assert.Equal((0.6, 0.5), (gridRtl[3].X, gridRtl[3].Y));
    }

    [Fact]
    public void Warp_maps_a_known_quadrilateral_onto_a_rectangle()
    {
        // A 8×6 checker photographed in perspective: corners at q, pixels drawn through the
        // inverse of the square→q homography.
        (double X, double Y)[] q = { (70, 30), (370, 60), (340, 290), (20, 250) };
        var h = SquareTo(q);
        int W = 400, H = 320;
        // Each pixel centre is mapped back into the unit square; outside it is background 20,
        // inside a light or dark checker cell.
        var photo = Gray(W, H, (x, y) =>
        {
            var (u, v) = Invert(h, x + 0.5, y + 0.5);
            if (u < 0 || u >= 1 || v < 0 || v >= 1) return 20;
            return ((int)(u * 8) + (int)(v * 6)) % 2 == 0 ? (byte)230 : (byte)60;
        });
        // Corners normalised to 0..1 of the photo size.
        var spec = new CropSpec { Points = q.Select(p => new Pt(p.X / W, p.Y / H)).ToList() };
        Assert.False(spec.IsAxisRect);
        var (ow, oh) = PixelOps.CropSize(spec, W, H);
        var o = PixelTransforms.ApplyCrop(photo, spec);
        Assert.Equal((ow, oh), (o.W, o.H));
        int bad = 0;
        for (int y = 0; y < o.H; y++)
            for (int x = 0; x < o.W; x++)
            {
                // Output pixel position in checker cells: 8 across, 6 down.
                double u = (x + 0.5) / o.W * 8, v = (y + 0.5) / o.H * 6;
                // Pixels within 0.1 cell of a checker line are skipped, since resampling blends
                // across it.
                if (Math.Abs(u - Math.Round(u)) < 0.1 || Math.Abs(v - Math.Round(v)) < 0.1) continue;
                bool light = ((int)u + (int)v) % 2 == 0;
                // 145 lies midway between dark 60 and light 230.
                if (o.Px[(y * o.W + x) * 4] > 145 != light) bad++;
            }
        Assert.Equal(0, bad);

        // A point on a straight side changes nothing; a rectangle warps like a plain crop.
        var five = spec.Clone();
        // A fifth point at the midpoint of the top side, on the straight line between TL and TR.
        five.InsertPoint(1, new Pt((spec.TL.X + spec.TR.X) / 2, (spec.TL.Y + spec.TR.Y) / 2));
        Assert.Equal(o.Px, PixelOps.WarpCrop(photo, five).Px);
        var rect = CropSpec.Rect(0.25, 0.2, 0.5, 0.6);
        Assert.Equal(PixelTransforms.ApplyCrop(photo, rect).Px, PixelOps.WarpCrop(photo, rect).Px);

        // A bowed top side, followed by its points, leaves no background in the top row.
        var bowed = Gray(400, 300, (x, y) => x >= 50 && x < 350 && y >= 60 - 30 * Math.Sin(Math.PI * (x - 50) / 300.0) && y < 260 ? (byte)230 : (byte)20);
        var free = CropSpec.Rect(50 / 400.0, 60 / 300.0, 300 / 400.0, 200 / 300.0);
        // Five extra points on the bowed top side at x = 100, 150, …, 300 (50 + 50k), following
        // the sine curve.
        for (int k = 1; k <= 5; k++)
        {
            double x = 50 + 300 * k / 6.0;
            free.InsertPoint(k, new Pt(x / 400, (60 - 30 * Math.Sin(Math.PI * (x - 50) / 300.0)) / 300));
        }
        var f = PixelTransforms.ApplyCrop(bowed, free);
        // The second row is checked, leaving two pixels at each side where resampling meets the
        // edges.
        for (int x = 2; x < f.W - 2; x++) Assert.True(f.Px[(1 * f.W + x) * 4] > 128);
    }

    // Homography of the unit square onto q (TL, TR, BR, BL), by solving the 8 equations.
    static double[] SquareTo((double X, double Y)[] q)
    {
        (double, double)[] s = { (0, 0), (1, 0), (1, 1), (0, 1) };
        // Two rows per corner: X(h6x+h7y+1) = h0x+h1y+h2 rearranged into linear form, likewise for
        // Y, with the constant in column 8.
        var m = new double[8, 9];
        for (int i = 0; i < 4; i++)
        {
            var (x, y) = s[i]; var (X, Y) = q[i];
            double[] r1 = { x, y, 1, 0, 0, 0, -x * X, -y * X, X }, r2 = { 0, 0, 0, x, y, 1, -x * Y, -y * Y, Y };
            for (int j = 0; j < 9; j++) { m[2 * i, j] = r1[j]; m[2 * i + 1, j] = r2[j]; }
        }
        // Gauss-Jordan with partial pivoting: the row with the largest value in column c is
        // swapped in, then column c is cleared from every other row.
        for (int c = 0; c < 8; c++)
        {
            int p = c;
            for (int r = c + 1; r < 8; r++) if (Math.Abs(m[r, c]) > Math.Abs(m[p, c])) p = r;
            for (int j = 0; j < 9; j++) (m[c, j], m[p, j]) = (m[p, j], m[c, j]);
            for (int r = 0; r < 8; r++)
                if (r != c) { double k = m[r, c] / m[c, c]; for (int j = 0; j < 9; j++) m[r, j] -= k * m[c, j]; }
        }
        // Each unknown is its right-hand side over the diagonal; the ninth coefficient stays 1.
        return Enumerable.Range(0, 8).Select(i => m[i, 8] / m[i, i]).ToArray();
    }

    /// <summary>
    /// Multiplying out gives a·u + b·v = c and d·u + e·v = f, solved by Cramer's rule below.
    /// </summary>
    static (double, double) Invert(double[] h, double X, double Y)
    {
        // Solve X = (h0u+h1v+h2)/(h6u+h7v+1), Y = (h3u+h4v+h5)/(h6u+h7v+1) for u, v.
        double a = h[0] - h[6] * X, b = h[1] - h[7] * X, c = X - h[2];
        double d = h[3] - h[6] * Y, e = h[4] - h[7] * Y, f = Y - h[5];
        double det = a * e - b * d;
        return ((c * e - b * f) / det, (a * f - c * d) / det);
    }

    [Fact]
    public void Page_detection_outlines_a_drawn_page_and_says_none_without_one()
    {
        foreach (var deg in new[] { 0.0, 12, -25, 40 })
        {
            // A 440×360 page centred at (450, 340).
            double t = deg * Math.PI / 180, cx = 450, cy = 340, hw = 220, hh = 180;
            // Corners listed TL, TR, BR, BL, then turned by t about the centre; with y down a
            // positive angle turns clockwise.
            var corners = new[] { (-hw, -hh), (hw, -hh), (hw, hh), (-hw, hh) }
                .Select(p => (X: cx + p.Item1 * Math.Cos(t) - p.Item2 * Math.Sin(t), Y: cy + p.Item1 * Math.Sin(t) + p.Item2 * Math.Cos(t))).ToArray();
            var img = Gray(900, 675, (x, y) => InQuad(corners, x + 0.5, y + 0.5) ? (byte)225 : (byte)55);
            var spec = PixelOps.DetectPage(PixelTransforms.Luminance(img), 900, 675);
            Assert.False(spec.IsFullImage);
            for (int k = 0; k < 4; k++)
            {
                var p = spec.Points[spec.Corners[k]];
                Assert.True(Math.Abs(p.X * 900 - corners[k].X) < 3 && Math.Abs(p.Y * 675 - corners[k].Y) < 3, $"{deg}° corner {k}");
            }
        }
        // A flat grey image has no page, so detection returns the full image.
        Assert.True(PixelOps.DetectPage(Enumerable.Repeat((byte)120, 300 * 200).ToArray(), 300, 200).IsFullImage);
        // A fixed seed keeps the noise the same on every run.
        var noise = new byte[300 * 200]; new Random(3).NextBytes(noise);
        Assert.True(PixelOps.DetectPage(noise, 300, 200).IsFullImage);
    }

    [Fact]
    public void Texto_nitido_makes_a_grey_scan_darker_text_on_whiter_paper()
    {
        // Grey paper with a light shadow across it, and mid-grey text strokes.
        bool Ink(int x, int y) => (y / 12) % 2 == 0 && (x / 5) % 3 == 0;
        // The inner part of each 12-row band and 5-column cell, away from stroke edges where the
        // filter blends ink and paper.
        bool Core(int x, int y) => y % 12 > 2 && y % 12 < 9 && x % 5 > 0 && x % 5 < 4;
        // Paper falls from 185 at the left to 161 at x = 799 (799*25/800 = 24), the shadow; ink is
        // 115.
        var scan = Gray(800, 600, (x, y) => Ink(x, y) ? (byte)115 : (byte)(185 - x * 25 / 800));
        var o = new EnhanceOptions();
        var res = new Buf(PixelOps.Enhance(scan, o), scan.W, scan.H);
        Assert.Equal(scan.Px.Length, res.Px.Length);
        // Odd bands carry no ink, so they sample paper alone.
        double paperIn = Mean(scan, (x, y) => (y / 12) % 2 == 1 && Core(x, y)), paperOut = Mean(res, (x, y) => (y / 12) % 2 == 1 && Core(x, y));
        double inkIn = Mean(scan, (x, y) => Ink(x, y) && Core(x, y)), inkOut = Mean(res, (x, y) => Ink(x, y) && Core(x, y));
        Assert.True(paperOut > paperIn + 40, $"paper {paperIn:0} -> {paperOut:0}");
        Assert.True(inkOut < inkIn - 60, $"ink {inkIn:0} -> {inkOut:0}");
        // The filter keeps every pixel opaque.
        Assert.All(Enumerable.Range(0, res.W * res.H), i => Assert.Equal(255, res.Px[i * 4 + 3]));

        // No intensity: the original; grayscale: equal channels; the key follows every option.
        var colour = new Buf(Enumerable.Range(0, 64 * 64 * 4).Select(i => (byte)(i % 4 == 3 ? 255 : i * 7 % 256)).ToArray(), 64, 64);
        // Zero intensity returns the input bytes unchanged.
        Assert.Equal(colour.Px, PixelOps.Enhance(colour, new EnhanceOptions { Intensity = 0 }));
        var g = PixelOps.Enhance(colour, new EnhanceOptions { Grayscale = true });
        for (int i = 0; i < g.Length; i += 4) Assert.True(g[i] == g[i + 1] && g[i + 1] == g[i + 2]);
        Assert.NotEqual(o.Key(), new EnhanceOptions { Gamma = 0.9 }.Key());
        Assert.Equal(o.Key(), o.Clone().Key());

        // The item's output carries it: ApplyEdits runs the filter after the crops.
        var src = new SourceRef { Path = "x.png", Enhance = o };
        // The source has no crop steps, so ApplyEdits gives the same bytes as the filter alone.
        Assert.Equal(res.Px, PixelTransforms.ApplyEdits(scan, src).Px);
    }
}
