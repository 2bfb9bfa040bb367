namespace CyneNia.Core;
/// <summary>Live collage definition. All geometry is (re)derived from this spec so the
/// preview and the export are always the same — and so the dividers can be dragged live.</summary>
public sealed class CollageSpec
{
    public const double MinFraction = .04;   // a slot can never be smaller than this fraction
    public const double MaxZoom = 6;

    public CollageLayout Layout { get; set; }
    public int Columns { get; set; } = 2;
    public List<CollageRow> Rows { get; } = new();
    public int Gap { get; set; }
    public int Margin { get; set; }
    public bool Fill { get; set; } = true;
    public string Background { get; set; } = "#FFFFFF";

    public int OutWidth { get; set; } = 2000;
    public int OutHeight { get; set; } = 2000;

    public IEnumerable<CollageCell> AllCells => Rows.SelectMany(r => r.Cells);
    public int CellCount => Rows.Sum(r => r.Cells.Count);

    /// <summary>sizes = (width, height) of each source image, in display order.</summary>
    public static CollageSpec Build(CollageLayout layout, int columns, IList<(int W, int H)> sizes,
                                    int gap = 0, int margin = 0, bool fill = true,
                                    string background = "#FFFFFF", int maxSide = 12000)
    {
        var s = new CollageSpec { Layout = layout, Columns = Math.Max(1, columns), Gap = Math.Max(0, gap),
                                  Margin = Math.Max(0, margin), Fill = fill, Background = background };
        int n = sizes.Count;
        if (n == 0) return s;
        // Aspect is stored as height over width; a zero or negative dimension is treated as 1 to
        // avoid dividing by zero.
        var asp = sizes.Select(z => (double)Math.Max(1, z.H) / Math.Max(1, z.W)).ToArray();   // height per unit width

        if (layout == CollageLayout.Vertical)
        {
            double wmed = Median(sizes.Select(z => (double)z.W));
            double totH = asp.Sum();
            // Each image scaled to the median width wmed is wmed * aspect tall, so stackH is
            // the total stacked height.
            double stackH = wmed * totH;
            // Shrinks only, never enlarges, so the longest side including margins and gaps stays
            // within maxSide.
            double scale = Math.Min(1.0, (maxSide - 2 * s.Margin - s.Gap * (n - 1)) / Math.Max(stackH, wmed));
            wmed *= scale; stackH *= scale;
            for (int i = 0; i < n; i++)
            {
                // Row heights are proportional to aspect so every image fills the common width
                // without cropping; fractions sum to 1.
                var row = new CollageRow { Height = asp[i] / totH };
                row.Widths.Add(1);
                row.Cells.Add(new CollageCell { Image = i });
                s.Rows.Add(row);
            }
            s.OutWidth = (int)Math.Round(wmed + 2 * s.Margin);
            s.OutHeight = (int)Math.Round(stackH + s.Gap * (n - 1) + 2 * s.Margin);
        }
        else if (layout == CollageLayout.Horizontal)
        {
            double hmed = Median(sizes.Select(z => (double)z.H));
            // Width per unit height is 1 / aspect; stripW is the total strip width at the median
            // height.
            double totW = asp.Sum(a => 1 / a);
            double stripW = hmed * totW;
            double scale = Math.Min(1.0, (maxSide - 2 * s.Margin - s.Gap * (n - 1)) / Math.Max(stripW, hmed));
            hmed *= scale; stripW *= scale;
            var row = new CollageRow { Height = 1 };
            for (int i = 0; i < n; i++)
            {
                row.Widths.Add(1 / asp[i] / totW);
                row.Cells.Add(new CollageCell { Image = i });
            }
            s.Rows.Add(row);
            s.OutWidth = (int)Math.Round(stripW + s.Gap * (n - 1) + 2 * s.Margin);
            s.OutHeight = (int)Math.Round(hmed + 2 * s.Margin);
        }
        else // Grid
        {
            // Columns never exceed the image count, so a short list does not leave empty columns.
            int c = Math.Clamp(s.Columns, 1, n);
            // Ceiling division; e.g. 5 images in 2 columns gives 3 rows, the last holding one
            // cell.
            int rcount = (n + c - 1) / c;
            // Grid cells use the median aspect amed and the median width wmed, so every cell is wmed
            // wide and wmed * amed tall.
            double amed = Median(asp), wmed = Median(sizes.Select(z => (double)z.W));
            double scale = Math.Min(1.0, Math.Min((maxSide - 2 * s.Margin - s.Gap * (c - 1)) / (wmed * c),
                                                  (maxSide - 2 * s.Margin - s.Gap * (rcount - 1)) / (wmed * amed * rcount)));
            wmed *= scale;
            int idx = 0;
            for (int r = 0; r < rcount; r++)
            {
                var row = new CollageRow { Height = 1.0 / rcount };
                // The last row may be short; its cells widen to share the full row width.
                int k = Math.Min(c, n - idx);
                for (int j = 0; j < k; j++)
                {
                    row.Widths.Add(1.0 / k);
                    row.Cells.Add(new CollageCell { Image = idx++ });
                }
                s.Rows.Add(row);
            }
            s.OutWidth = (int)Math.Round(wmed * c + s.Gap * (c - 1) + 2 * s.Margin);
            s.OutHeight = (int)Math.Round(wmed * amed * rcount + s.Gap * (rcount - 1) + 2 * s.Margin);
        }
        // A minimum of 16 px keeps the output usable even when sizes or scaling collapse.
        s.OutWidth = Math.Max(16, s.OutWidth);
        s.OutHeight = Math.Max(16, s.OutHeight);
        return s;
    }

    static double Median(IEnumerable<double> v)
    {
        double[] a = v.OrderBy(x => x).ToArray();
        // An empty sequence yields 1 so callers never divide by zero.
        if (a.Length == 0) return 1;
        return a.Length % 2 == 1 ? a[a.Length / 2] : (a[a.Length / 2 - 1] + a[a.Length / 2]) / 2.0;
    }

    // ===================================================================================== geometry

    /// <summary>The area the slots occupy, expressed in collage coordinates scaled to screen pixels.</summary>
    public RectD Inner(double x0, double y0, double scale) =>
        new(x0 + Margin * scale, y0 + Margin * scale,
            Math.Max(1, (OutWidth - 2 * Margin) * scale), Math.Max(1, (OutHeight - 2 * Margin) * scale));

    public RectD RowRect(int r, double x0, double y0, double scale)
    {
        var inn = Inner(x0, y0, scale);
        double g = Gap * scale;
        // Gaps are removed before the row fractions are applied, so fractions describe only image
        // space.
        double h = Math.Max(1, inn.H - g * (Rows.Count - 1));
        double y = inn.Y;
        for (int i = 0; i < r; i++) y += h * Rows[i].Height + g;
        return new RectD(inn.X, y, inn.W, h * Rows[r].Height);
    }

    public RectD CellRect(int r, int c, double x0, double y0, double scale)
    {
        var rr = RowRect(r, x0, y0, scale);
        double g = Gap * scale;
        var row = Rows[r];
        double w = Math.Max(1, rr.W - g * (row.Widths.Count - 1));
        double x = rr.X;
        for (int i = 0; i < c; i++) x += w * row.Widths[i] + g;
        return new RectD(x, rr.Y, w * row.Widths[c], rr.H);
    }

    /// <summary>Where the image sits inside a cell: uniform scale (cover when Fill, else contain)
    /// plus the user zoom, panned by the cell's offsets.</summary>
    public (double Scale, double Left, double Top) Place(CollageCell cell, int iw, int ih, RectD rect)
    {
        ClampCell(cell, iw, ih, rect);
        double baseS = Fill ? Math.Max(rect.W / iw, rect.H / ih) : Math.Min(rect.W / iw, rect.H / ih);
        double s = baseS * cell.Zoom;
        double drawnW = iw * s, drawnH = ih * s;
        double cx = rect.X + rect.W / 2 + cell.OffX * drawnW;
        double cy = rect.Y + rect.H / 2 + cell.OffY * drawnH;
        return (s, cx - drawnW / 2, cy - drawnH / 2);
    }

    /// <summary>Offsets are fractions of the drawn image size, limited to how far it extends past the cell.</summary>
    public void ClampCell(CollageCell cell, int iw, int ih, RectD rect)
    {
        // Zoom never drops below 1, so a filled image can never be zoomed out to expose the
        // background.
        cell.Zoom = Math.Clamp(cell.Zoom, 1.0, MaxZoom);
        double baseS = Fill ? Math.Max(rect.W / iw, rect.H / ih) : Math.Min(rect.W / iw, rect.H / ih);
        double s = baseS * cell.Zoom;
        double drawnW = Math.Max(1e-6, iw * s), drawnH = Math.Max(1e-6, ih * s);
        // Allowed pan is half the overhang as a fraction of the drawn size; e.g. drawn 300 in a
        // 200 cell gives rx = 50/300 ≈ 0.167. Abs lets a contained (smaller) image drift within
        // the cell too.
        double rx = Math.Abs(drawnW - rect.W) / 2 / drawnW;     // 0 when image exactly fits
        double ry = Math.Abs(drawnH - rect.H) / 2 / drawnH;
        cell.OffX = Math.Clamp(cell.OffX, -rx, rx);
        cell.OffY = Math.Clamp(cell.OffY, -ry, ry);
    }

    public void MoveRowDivider(int r, double origR, double origNext, double delta)
    {
        double sum = origR + origNext;
        // Only the two neighbours share the change, and their sum is kept, so the fractions still
        // add up to the same total; each side stays at least MinFraction.
        // Two slots already thinner than 2 × MinFraction together (many rows) split what they have.
        double min = Math.Min(MinFraction, sum / 2);
        double a = Math.Clamp(origR + delta, min, sum - min);
        Rows[r].Height = a;
        Rows[r + 1].Height = sum - a;
    }
    public void MoveColDivider(int r, int c, double origC, double origNext, double delta)
    {
        var row = Rows[r];
        double sum = origC + origNext;
        double min = Math.Min(MinFraction, sum / 2);
        double a = Math.Clamp(origC + delta, min, sum - min);
        row.Widths[c] = a;
        row.Widths[c + 1] = sum - a;
    }

    // ====================================================================================== render

    private static (byte B, byte G, byte R) ParseHex(string? hex)
    {
        try
        {
            hex = (hex ?? "").Trim().TrimStart('#');
            if (hex.Length == 3) hex = string.Concat(hex.Select(ch => new string(ch, 2)));
            // An eight-digit value is treated as AARRGGBB, so the leading alpha pair is dropped.
            if (hex.Length == 8) hex = hex[2..];
            if (hex.Length != 6) return (255, 255, 255);
            int v = Convert.ToInt32(hex, 16);
            // The hex string is read as RRGGBB, but the tuple takes blue from the low byte and red
            // from the high byte, so callers receive channels in BGR order to match the BGRA
            // buffer.
            return ((byte)(v & 255), (byte)((v >> 8) & 255), (byte)((v >> 16) & 255));
        }
        catch { return (255, 255, 255); }
    }

    /// <summary>Box-average an image down by an integer factor, so a large source can be drawn
    /// into a small slot without undersampling.</summary>
    private static Buf BoxDownscale(Buf b, int f)
    {
        if (f <= 1) return b;
        int w = Math.Max(1, b.W / f), h = Math.Max(1, b.H / f);
        var px = new byte[w * h * 4];
        // Each output row writes a separate slice of px, so rows can run in parallel without
        // locking.
        Parallel.For(0, h, y =>
        {
            for (int x = 0; x < w; x++)
            {
                int pb = 0, pg = 0, pr = 0, pa = 0; int n = 0;
                // The window is clipped to the image so the trailing partial block still averages
                // correctly; n counts only real samples.
                for (int yy = y * f; yy < Math.Min(b.H, (y + 1) * f); yy++)
                    for (int xx = x * f; xx < Math.Min(b.W, (x + 1) * f); xx++)
                    {
                        int i = (yy * b.W + xx) * 4;
                        pb += b.Px[i]; pg += b.Px[i + 1]; pr += b.Px[i + 2]; pa += b.Px[i + 3]; n++;
                    }
                int di = (y * w + x) * 4;
                px[di] = (byte)(pb / n); px[di + 1] = (byte)(pg / n);
                px[di + 2] = (byte)(pr / n); px[di + 3] = (byte)(pa / n);
            }
        });
        return new Buf(px, w, h);
    }

    /// <summary>Render the spec. <paramref name="loadImage"/> must return BGRA pixels.
    /// Cells are drawn one after another; the rows of each cell are filled in parallel.</summary>
    public Buf Render(Func<int, Buf> loadImage, Action<int, int>? progress = null)
    {
        int W = OutWidth, H = OutHeight;
        // Rejects outputs over 250 million pixels before allocating the buffer, at 4 bytes each.
        if ((long)W * H > 250_000_000L)
            throw new InvalidOperationException($"A colagem ficaria grande demais ({W} × {H} px). Reduza o tamanho final.");

        var dst = new byte[W * H * 4];
        var bgc = ParseHex(Background);
        // Names follow the BGRA byte order used by dst: index 0 is blue, 1 green, 2 red.
        byte bgb = bgc.B, bgg = bgc.G, bgr = bgc.R;
        // The background is opaque; cells are later composited onto it.
        for (int i = 0; i < dst.Length; i += 4) { dst[i] = bgb; dst[i + 1] = bgg; dst[i + 2] = bgr; dst[i + 3] = 255; }

        int total = CellCount, done = 0;
        for (int r = 0; r < Rows.Count; r++)
            for (int c = 0; c < Rows[r].Cells.Count; c++)
            {
                var cell = Rows[r].Cells[c];
                var rect = CellRect(r, c, 0, 0, 1);
                var img = loadImage(cell.Image);
                var (s, left, top) = Place(cell, img.W, img.H, rect);
                // Box-shrink the source first on a heavy downscale so the final
                // bilinear stage interpolates instead of undersampling.
                if (s < .5)
                {
                    // Box factor is floor(1/s), so s = 0.3 gives f = 3; the scale is then
                    // multiplied back by the actual shrink ratio, leaving s near 0.9 and never
                    // below the bilinear stage's comfortable range.
                    int f = (int)Math.Floor(1.0 / s);
                    var small = BoxDownscale(img, f);
                    // Uses the real width ratio, not f, because integer division in BoxDownscale
                    // can shrink by slightly more or less than f.
                    s *= (double)img.W / small.W;
                    img = small;
                }
                DrawCell(dst, W, H, img, rect, s, left, top, bgb, bgg, bgr);
                progress?.Invoke(++done, total);
            }
        return new Buf(dst, W, H);
    }

    private static void DrawCell(byte[] dst, int W, int H, Buf img, RectD rect, double s,
                                 double left, double top, byte bb, byte bg, byte br)
    {
        int x0 = Math.Max(0, (int)Math.Floor(rect.X)), x1 = Math.Min(W, (int)Math.Ceiling(rect.Right));
        int y0 = Math.Max(0, (int)Math.Floor(rect.Y)), y1 = Math.Min(H, (int)Math.Ceiling(rect.Bottom));
        int sw = img.W, sh = img.H;
        Parallel.For(y0, y1, y =>
        {
            double dyy = y + .5;
            // Pixels whose centre falls outside the cell are skipped so neighbouring cells and
            // gaps keep their content.
            if (dyy < rect.Y || dyy > rect.Bottom) return;
            double srcY = (dyy - top) / s - .5;
            int di = (y * W + x0) * 4;
            for (int x = x0; x < x1; x++, di += 4)
            {
                double dxx = x + .5;
                if (dxx < rect.X || dxx > rect.Right) continue;
                double srcX = (dxx - left) / s - .5;
                // The half-pixel allowance lets edge pixels draw with clamped neighbours instead
                // of leaving a seam.
                if (srcX < -.5 || srcY < -.5 || srcX > sw - .5 || srcY > sh - .5) continue;

                int x0s = (int)Math.Floor(srcX), y0s = (int)Math.Floor(srcY);
                double tx = srcX - x0s, ty = srcY - y0s;
                int ax = Math.Clamp(x0s, 0, sw - 1), bx = Math.Clamp(x0s + 1, 0, sw - 1);
                int ay = Math.Clamp(y0s, 0, sh - 1), by = Math.Clamp(y0s + 1, 0, sh - 1);
                int i00 = (ay * sw + ax) * 4, i10 = (ay * sw + bx) * 4;
                int i01 = (by * sw + ax) * 4, i11 = (by * sw + bx) * 4;
                double w00 = (1 - tx) * (1 - ty), w10 = tx * (1 - ty), w01 = (1 - tx) * ty, w11 = tx * ty;

                double ai = (img.Px[i00 + 3] * w00 + img.Px[i10 + 3] * w10 + img.Px[i01 + 3] * w01 + img.Px[i11 + 3] * w11) / 255.0;
                for (int ch = 0; ch < 3; ch++)
                {
                    double v = img.Px[i00 + ch] * w00 + img.Px[i10 + ch] * w10 + img.Px[i01 + ch] * w01 + img.Px[i11 + ch] * w11;
                    byte b = ch == 0 ? bb : ch == 1 ? bg : br;
                    // Source alpha blends against the background colour, not against whatever is
                    // already in dst, and the result is always opaque.
                    dst[di + ch] = (byte)Math.Clamp(v * ai + b * (1 - ai) + .5, 0, 255);
                }
                dst[di + 3] = 255;
            }
        });
    }
}
