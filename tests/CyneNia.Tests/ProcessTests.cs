/*
 * Tests the image-processing page and the code beneath it. A headless run takes a folder of JPEGs,
 * a multi-page TIFF and a PDF through the queue and the batch, and a viewer test checks stepping
 * and late decodes. The other facts call BatchRunner, ImageEngine, PixelTransforms and TiffCodec
 * directly for names, clashes, size limits, fit modes, trimming and TIFF input and output. Helpers
 * build inputs in memory: Make fills a Buf from a colour function, Jpeg and MultiPageTiff encode
 * it, WithOrientation6 adds an EXIF rotation, and At and Near read pixels back with a tolerance.
 */
using System.IO.Compression;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using BitMiracle.LibTiff.Classic;
using CyneNia.Core;
using CyneNia.Views;
using SkiaSharp;
using Xunit;
using TiffCodec = CyneNia.Core.TiffCodec;

namespace CyneNia.Tests;

/// <summary>"Processar imagens": the queue, the settings and the batch, and the rules under them.</summary>
public class ProcessTests
{
    // ---------- helpers ----------

    static readonly SKColor White = new(255, 255, 255), Black = new(0, 0, 0), Red = new(200, 30, 30),
        Blue = new(30, 30, 200), Green = new(30, 160, 30), Yellow = new(220, 200, 40);

    /// <summary>A photo-like texture (waves and grain), so JPEG sizes depend on the quality.</summary>
    static SKColor Texture(int x, int y)
    {
        // Waves of ±50 plus a hash grain: the top 5 bits of the xor give 0–31, and minus 16 gives
        // ±16. So v stays in 54–185 and v ± 20 in 34–205, and the byte casts never wrap.
        int v = 120 + (int)(50 * Math.Sin(x * 0.15) * Math.Cos(y * 0.11)) + (int)((uint)(x * 73856093 ^ y * 19349663) >> 27) - 16;
        return new SKColor((byte)(v + 20), (byte)v, (byte)(v - 20));
    }

    static Buf Make(int w, int h, Func<int, int, SKColor> f)
    {
        // Each pixel takes four bytes in blue, green, red, alpha order, rows top to bottom. At
        // reads them back in the same order.
        var px = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                var c = f(x, y); int i = (y * w + x) * 4;
                px[i] = c.Blue; px[i + 1] = c.Green; px[i + 2] = c.Red; px[i + 3] = c.Alpha;
            }
        return new Buf(px, w, h);
    }

    static byte[] Jpeg(int w, int h, Func<int, int, SKColor> f)
    {
        // Inputs are encoded with SkiaSharp at quality 92, so they do not pass through the
        // program's own encoder.
        using var bmp = ImageEngine.ToSk(Make(w, h, f));
        using var data = bmp.Encode(SKEncodedImageFormat.Jpeg, 92);
        return data.ToArray();
    }

    /// <summary>Inserts after SOI a minimal APP1 EXIF segment: one IFD0 entry, Orientation (0x0112) = 6.</summary>
    static byte[] WithOrientation6(byte[] jpeg) => jpeg.Take(2).Concat(new byte[]
    {
        0xFF, 0xE1, 0, 34, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0,
        (byte)'M', (byte)'M', 0, 42, 0, 0, 0, 8,        // TIFF header, IFD0 at 8
        0, 1, 0x01, 0x12, 0, 3, 0, 0, 0, 1, 0, 6, 0, 0, // one entry: Orientation, SHORT, count 1, value 6
        0, 0, 0, 0                                      // no next IFD
    }).Concat(jpeg.Skip(2)).ToArray();

    /// <summary>A TIFF with one solid RGB page per size/colour given.</summary>
    static byte[] MultiPageTiff(params (int W, int H, SKColor C)[] pages)
    {
        var ms = new MemoryStream();
        using (var tif = Tiff.ClientOpen("t", "w", ms, new TiffStream())!)
            foreach (var (w, h, c) in pages)
            {
                // Each page is one strip (ROWSPERSTRIP = h) of 8-bit interleaved RGB, and
                // SUBFILETYPE PAGE marks it as a page of a multi-page file.
                tif.SetField(TiffTag.IMAGEWIDTH, w); tif.SetField(TiffTag.IMAGELENGTH, h);
                tif.SetField(TiffTag.SAMPLESPERPIXEL, 3); tif.SetField(TiffTag.BITSPERSAMPLE, 8);
                tif.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB); tif.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                tif.SetField(TiffTag.ROWSPERSTRIP, h); tif.SetField(TiffTag.SUBFILETYPE, FileType.PAGE);
                // One row of the solid colour, R G B per pixel, is written for every scanline.
                var row = Enumerable.Range(0, w).SelectMany(_ => new[] { c.Red, c.Green, c.Blue }).ToArray();
                for (int y = 0; y < h; y++) tif.WriteScanline(row, y);
                // WriteDirectory ends this page, so the next SetField calls start a new one.
                tif.WriteDirectory();
            }
        // The bytes are taken after the using block, once the Tiff has finished writing.
        return ms.ToArray();
    }

    static SKColor At(Buf b, int x, int y) { int i = (y * b.W + x) * 4; return new SKColor(b.Px[i + 2], b.Px[i + 1], b.Px[i], b.Px[i + 3]); }

    /// <summary>
    /// Each colour channel must be within tol; alpha is not compared.
    /// </summary>
    static bool Near(SKColor a, SKColor b, int tol = 24) =>
        Math.Abs(a.Red - b.Red) <= tol && Math.Abs(a.Green - b.Green) <= tol && Math.Abs(a.Blue - b.Blue) <= tol;

    // ---------- the job through the page ----------

    [AvaloniaFact]
    public async Task A_folder_of_photos_tiff_and_pdf_is_queued_in_order_and_processed_into_the_batch_folder()
    {
        // A random folder name keeps runs apart under TestApp.Root.
        var dir = Directory.CreateDirectory(Path.Combine(TestApp.Root, Path.GetRandomFileName())).FullName;
        // foto2 has EXIF orientation 6 and a red strip along its stored top; natural order puts it before foto10.
        File.WriteAllBytes(Path.Combine(dir, "foto2.jpg"), WithOrientation6(Jpeg(1600, 1200, (x, y) => y < 200 ? Red : Texture(x, y))));
        File.WriteAllBytes(Path.Combine(dir, "foto10.jpg"), Jpeg(1600, 1200, Texture));
        // The TIFF pages are 640×480 red and 480×640 blue, and each becomes its own queue item.
        File.WriteAllBytes(Path.Combine(dir, "livro.tif"), MultiPageTiff((640, 480, Red), (480, 640, Blue)));
        using (var pdf = new PdfWriter(Path.Combine(dir, "nota.pdf"), "nota"))
            foreach (var c in new[] { Green, Yellow }) pdf.AddJpegPage(Jpeg(600, 400, (_, _) => c), 600, 400, false, 100);

        // App.Settings is shared, so the finally block restores these options and saves them.
        App.Settings.Process = new ProcessOptions
        {
            Width = 800, Height = 600, Mode = FitMode.Fit, CaptionEnabled = true, CaptionText = "Foto", CaptionNumbering = true,
            Format = OutputFormat.Jpeg, MaxFileKB = 60, NamePattern = "{n}_{nome}", CreatePdf = true, PdfName = "fotos",
            CreateZip = true, OpenFolderWhenDone = false
        };
        App.Settings.OutputRoot = Path.Combine(dir, "saida");
        var w = ShellTests.OpenMainWindow();
        try
        {
            var page = w.FindControl<ProcessView>("ProcessPage")!;
            var list = page.FindControl<ListBox>("QueueList")!;
            page.AddPaths(new[] { dir });
            // Adding a folder is asynchronous. The 6 items are 2 photos, 2 TIFF pages and 2 PDF
            // pages.
            await WaitFor(() => list.ItemCount == 6);
            var items = list.Items.Cast<QueueItem>().ToList();
            Assert.Equal(new[] { "foto2.jpg", "foto10.jpg", "livro.tif", "livro.tif", "nota.pdf", "nota.pdf" }, items.Select(i => i.Name));
            // Badges give TIFF pages their number and total and PDF pages their page. Photos have
            // none.
            Assert.Equal(new[] { null, null, "TIFF · 1/2", "TIFF · 2/2", "PDF · p. 1", "PDF · p. 2" }, items.Select(i => i.Badge));

            var button = page.FindControl<Button>("BtnProcess")!;
            Assert.True(button.IsEnabled);
            button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await WaitFor(() => page.FindControl<ResultsView>("Results")!.IsVisible && !page.IsBusy);

            var batch = Assert.Single(Directory.GetDirectories(App.Settings.OutputRoot));
            // With {n}_{nome}, the sequence number is padded to three digits and followed by the
            // source name. The second TIFF page gets _q2 and the PDF pages get _p1 and _p2, while
            // TIFF page 1 keeps the bare name.
            string[] names = { "001_foto2.jpg", "002_foto10.jpg", "003_livro.jpg", "004_livro_q2.jpg", "005_nota_p1.jpg", "006_nota_p2.jpg" };
            // The combined PDF named fotos and the zip sit beside the images.
            Assert.Equal(names.Append("fotos.pdf").Append("processadas.zip").Order(), Directory.GetFiles(batch).Select(Path.GetFileName).Order());
            var outs = names.Select(n =>
            {
                var bytes = File.ReadAllBytes(Path.Combine(batch, n));
                // MaxFileKB = 60 bounds every file at 61 440 bytes.
                Assert.True(bytes.Length <= 60 * 1024, $"{n}: {bytes.Length} bytes");
                // Decoded without auto-orientation, so the pixels are checked as they were
                // written.
                return ImageEngine.DecodeBytes(bytes, autoOrient: false);
            }).ToList();
            // 800×600 plus the automatic caption bar (font 32 → 61 px) with dark caption text in it.
            Assert.All(outs, o => Assert.Equal((800, 661), (o.W, o.H)));
            // Row 630 lies in the caption bar below the 600-pixel picture area. A dark pixel there
            // shows the caption text was drawn.
            Assert.Contains(Enumerable.Range(0, 800), x => At(outs[2], x, 630).Red < 100);
            // foto2 stands upright (white margins beside it) with its stored top on the right; foto10 fills the width.
            Assert.True(Near(At(outs[0], 60, 300), White, 8));
            // After orientation 6 the picture is 1200×1600. Fitted to height 600 it is 450 wide,
            // at x 175–624. Its stored top, 200 of 1200 rows, becomes the right 75 columns, x
            // 550–624, so x 600 is red and x 250 is not.
            Assert.True(Near(At(outs[0], 600, 300), Red) && !Near(At(outs[0], 250, 300), Red));
            // foto10 is already 4:3 and fills 800×600, so x 60 is texture, not margin.
            Assert.False(Near(At(outs[1], 60, 300), White, 8));
            foreach (var (o, c) in outs.Skip(2).Zip(new[] { Red, Blue, Green, Yellow }))
                Assert.True(Near(At(o, 400, 300), c), $"{At(o, 400, 300)} ≠ {c}");

            // fotos.pdf has one page per processed item, 6 in all.
            Assert.Equal(6, PdfRasterizer.GetPageCount(Path.Combine(batch, "fotos.pdf")));
            using var zip = ZipFile.OpenRead(Path.Combine(batch, "processadas.zip"));
            Assert.Equal(names.Append("fotos.pdf").Order(), zip.Entries.Select(e => e.FullName).Order());
        }
        finally
        {
            w.Close();
            App.Settings.Process = new ProcessOptions();
            App.Settings.OutputRoot = "";
            App.Settings.Save();
        }
    }

    [AvaloniaFact]
    public async Task The_viewer_steps_through_the_pictures_and_a_slow_picture_left_behind_does_not_replace_the_shown_one()
    {
        var dir = Directory.CreateDirectory(Path.Combine(TestApp.Root, Path.GetRandomFileName())).FullName;
        string a = Path.Combine(dir, "a.jpg"), big = Path.Combine(dir, "grande.jpg"), c = Path.Combine(dir, "c.jpg");
        File.WriteAllBytes(a, Jpeg(10, 10, (_, _) => Red));
        // The picture is 6000×4000 so that its decode lasts long enough for the next step to
        // overtake it.
        using (var bmp = new SKBitmap(6000, 4000)) { bmp.Erase(Blue); File.WriteAllBytes(big, bmp.Encode(SKEncodedImageFormat.Jpeg, 90).ToArray()); }
        File.WriteAllBytes(c, Jpeg(20, 10, (_, _) => Green));
        var v = new ViewerWindow(new List<string> { a, big, c }, 0);
        v.Show();
        var info = v.FindControl<TextBlock>("InfoText")!;
        bool Shows(string size) => info.Text?.StartsWith(size) == true;
        // The info line begins with the picture's size, which tells which image is shown.
        await WaitFor(() => Shows("10 × 10"));

        // Two quick steps: the large picture is still decoding when the small one is shown.
        var next = v.FindControl<Button>("BtnNext")!;
        // Two clicks in a row start the large picture's load and ask for c.jpg before that load
        // finishes.
        Click(next); Click(next);
        await WaitFor(() => Shows("20 × 10"));
        // Decoding the same large file again gauges how long the viewer's own decode takes. After
        // it, a short delay and a pump of UI jobs let any late result arrive.
        var late = Task.Run(() => ImageEngine.DecodeBytes(File.ReadAllBytes(big), 0));
        await WaitFor(() => late.IsCompleted);
        await Task.Delay(300); Dispatcher.UIThread.RunJobs();
        // The late result must not replace c.jpg: name, counter, info and a bitmap width of 20 all
        // still belong to it.
        Assert.Equal("c.jpg", v.FindControl<TextBlock>("NameText")!.Text);
        Assert.Equal("3 / 3", v.FindControl<TextBlock>("CounterText")!.Text);
        Assert.StartsWith("20 × 10", info.Text);
        Assert.Equal(20, ((Avalonia.Media.Imaging.Bitmap)v.FindControl<Image>("Img")!.Source!).PixelSize.Width);

        // Next from the last wraps to the first, and back from there to the last.
        Click(next);
        await WaitFor(() => Shows("10 × 10"));
        Click(v.FindControl<Button>("BtnPrev")!);
        await WaitFor(() => Shows("20 × 10"));
        v.Close();
    }

    // ---------- the rules it rests on ----------

    [Fact]
    public void Names_fill_every_token_fall_back_and_are_made_safe()
    {
        var o = new ProcessOptions { CaptionText = "Praia ", CaptionNumbering = true };
        var now = new DateTime(2024, 3, 9, 7, 5, 2);
        var pdfPage = new SourceRef { Path = "/x/Relatório.pdf", Kind = SourceKind.PdfPage, Index = 1 };
        // Index 10 is the 11th item, so {N} gives 011 and {i} gives 11. {nome} gives Relatório_p2
        // for PDF page index 1, {legenda} with numbering gives Praia 011, and {data} and {HORA}
        // give the timestamp's date and time digits. Tokens match whatever their case.
        Assert.Equal("011_11_Relatório_p2_Praia 011_20240309_070502",
            BatchRunner.BuildName("{N}_{i}_{nome}_{legenda}_{data}_{HORA}", o, pdfPage, 10, now));
        // TIFF index 2 is page 3 and gets the suffix _q3. Index 0 gets no suffix.
        Assert.Equal("scan_q3", BatchRunner.BuildName("{nome}", o, new SourceRef { Path = "/x/scan.tif", Index = 2 }, 0, now));
        Assert.Equal("scan", BatchRunner.BuildName("{nome}", o, new SourceRef { Path = "/x/scan.tif" }, 0, now));
        // A blank pattern gives img_ with the three-digit number.
        Assert.Equal("img_001", BatchRunner.BuildName(" ", o, pdfPage, 0, now));
        // Token values are sanitized too; trailing dots and spaces go; a name left empty becomes img_<i>.
        var bad = new ProcessOptions { CaptionText = "Dia 1/2?" };
        // '/' and '?' become '_', and the leading space goes as well.
        Assert.Equal("Dia 1_2_", BatchRunner.BuildName(" {legenda}. ", bad, pdfPage, 0, now));
        // "..." loses all its dots and leaves nothing, so index 4 gives img_5.
        Assert.Equal("img_5", BatchRunner.BuildName("...", bad, pdfPage, 4, now));
    }

    [Fact]
    public async Task A_batch_bumps_clashing_names_and_keeps_going_past_an_unreadable_item()
    {
        var dir = Directory.CreateDirectory(Path.Combine(TestApp.Root, Path.GetRandomFileName())).FullName;
        var files = new[] { "foto_2.jpg", "Foto.jpg", "quebrada.jpg", "foto.jpg" }.Select(n => Path.Combine(dir, n)).ToList();
        // quebrada.jpg holds three bytes that are not an image.
        foreach (var f in files) File.WriteAllBytes(f, f.EndsWith("quebrada.jpg") ? new byte[] { 1, 2, 3 } : Jpeg(40, 30, Texture));
        // CompressOnly keeps sizes, and CreatePdf gathers the outputs into one PDF.
        var o = new ProcessOptions { NamePattern = "{nome}", Mode = FitMode.CompressOnly, CreatePdf = true };

        var s = await BatchRunner.RunImagesAsync(files.Select(f => new SourceRef { Path = f }).ToList(), o,
            Path.Combine(dir, "out"), null!, CancellationToken.None);

        // Compared without case: "Foto" clashes with "foto", and the taken "foto_2" is skipped.
        Assert.Equal(new[] { "foto_2.jpg", "Foto.jpg", "", "foto_3.jpg" }, s.Items.Select(i => i.Name));
        // The unreadable item counts as one error, keeps its source name and gets an empty output
        // name, and the batch goes on.
        Assert.Equal(1, s.Errors);
        Assert.Equal("quebrada", s.Items[2].SourceName);
        // The broken item leaves no file, and the combined PDF gets the default name
        // documento.pdf.
        Assert.Equal(new[] { "Foto.jpg", "documento.pdf", "foto_2.jpg", "foto_3.jpg" },
            Directory.GetFileSystemEntries(s.Folder).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        // Three pages, one per image written.
        Assert.Equal(3, PdfRasterizer.GetPageCount(s.PdfPath!));
    }

    [Fact]
    public void A_size_limit_lowers_the_jpeg_quality_to_the_best_that_fits()
    {
        var img = Make(400, 300, Texture);
        var r = new ProcessResult { Image = img, Dpi = 300 };
        int Size(int q) => ImageEngine.Encode(img, OutputFormat.Jpeg, q, false, 300).Length;
        // The limit is half the quality-90 size, in KB, so a lower quality has to be chosen.
        int kb = Size(90) / 1024 / 2;

        // EncodeFinal reports in q the quality it ended with.
        var data = ImageEngine.EncodeFinal(r, OutputFormat.Jpeg, 90, kb, out int q);
        Assert.True(data.Length <= kb * 1024);
        Assert.InRange(q, 6, 89);
        // q is the highest quality that fits, because one step higher goes over the limit.
        Assert.True(Size(q + 1) > kb * 1024);
        // The returned bytes are exactly the encoding at q.
        Assert.Equal(Size(q), data.Length);

        // A limit just above the quality-90 size keeps quality 90.
        ImageEngine.EncodeFinal(r, OutputFormat.Jpeg, 90, Size(90) / 1024 + 1, out q);
        Assert.Equal(90, q);
        // Nothing fits: the smallest try (quality 5) is kept. PNG ignores the limit.
        Assert.Equal(Size(5), ImageEngine.EncodeFinal(r, OutputFormat.Jpeg, 90, 1, out q).Length);
        Assert.Equal(5, q);
        // 0x89 is the first byte of the PNG signature, and q stays at the requested 90.
        Assert.Equal(0x89, ImageEngine.EncodeFinal(r, OutputFormat.Png, 90, 1, out q)[0]);
        Assert.Equal(90, q);
    }

    [Fact]
    public void Fit_modes_give_their_sizes_and_place_the_image()
    {
        // 400×200: a black strip on the left, then red, the right half blue. Green background.
        var img = Make(400, 200, (x, _) => x < 40 ? Black : x < 200 ? Red : Blue);
        // The background comes from "#00FF00" in the options.
        SKColor Bg = new(0, 255, 0);
        Buf Run(FitMode m, int w = 0, int h = 0, int side = 0, bool up = false) => ImageEngine.Process(new SourceRef { Path = "x.png" },
            new ProcessOptions { Mode = m, Width = w, Height = h, MaxSide = side, AllowUpscale = up, BackgroundColor = "#00FF00" }, 0, img).Image;
        void Is(Buf b, int w, int h, params (int X, int Y, SKColor C)[] px)
        {
            Assert.Equal((w, h), (b.W, b.H));
            foreach (var p in px) Assert.True(Near(At(b, p.X, p.Y), p.C), $"{p} {At(b, p.X, p.Y)}");
        }

        // Fit 300×300 scales by 0.75 to 300×150 and centres it, so bands y 0–74 and 225–299 are
        // background. Black ends at x 30 and red at x 150.
        Is(Run(FitMode.Fit, 300, 300), 300, 300, (150, 60, Bg), (150, 240, Bg), (10, 150, Black), (100, 150, Red), (250, 150, Blue));
        // Without upscaling the image keeps 400×200, centred at x 300–699 and y 400–599. x 350
        // maps to source 50 (red) and x 650 to 350 (blue).
        Is(Run(FitMode.Fit, 1000, 1000), 1000, 1000, (250, 500, Bg), (350, 500, Red), (650, 500, Blue), (500, 350, Bg));
        // With upscaling it becomes 1000×500 at y 250–749, and x 50 maps to source 20 (black).
        Is(Run(FitMode.Fit, 1000, 1000, up: true), 1000, 1000, (50, 500, Black), (500, 200, Bg), (600, 300, Blue));
        // Fill covers and cuts the sides off; Stretch keeps all of it.
        Is(Run(FitMode.Fill, 300, 300), 300, 300, (2, 2, Red), (140, 150, Red), (160, 150, Blue), (297, 297, Blue));
        // Stretch scales only x, by 0.75. x 5 maps to source 6 (black) and x 140 to 186 (red).
        Is(Run(FitMode.Stretch, 300, 300), 300, 300, (5, 150, Black), (140, 150, Red), (160, 150, Blue), (297, 297, Blue));
        // MaxSide sets the longer side: 100 gives 100×50, while 1000 leaves 400×200 unless
        // upscaling is allowed.
        Is(Run(FitMode.MaxSide, side: 100), 100, 50);
        Is(Run(FitMode.MaxSide, side: 1000), 400, 200);
        Is(Run(FitMode.MaxSide, side: 1000, up: true), 1000, 500, (50, 250, Black));
        // CompressOnly ignores the 800×800 box and keeps 400×200.
        Is(Run(FitMode.CompressOnly, 800, 800), 400, 200, (20, 100, Black));
    }

    [Fact]
    public void Trim_cuts_to_the_ink_with_a_small_margin_by_tolerance()
    {
        // A faint (245) speck at 10..19 and a black block at x 100..149, y 60..99, on paper of the given colour.
        static Func<int, int, SKColor> Page(SKColor paper) => (x, y) =>
            x is >= 100 and < 150 && y is >= 60 and < 100 ? Black
            : x is >= 10 and < 20 && y is >= 10 and < 20 ? new SKColor(245, 245, 245, paper.Alpha) : paper;
        var page = Make(300, 200, Page(White));
        Buf Trim(int tol) => ImageEngine.Process(new SourceRef { Path = "x.png" },
            new ProcessOptions { Mode = FitMode.CompressOnly, TrimBorders = true, TrimTolerance = tol }, 0, page).Image;

        // At tolerance 20 the 245 speck differs from white by 10 and counts as paper.
        var t = Trim(20);
        Assert.Equal((54, 44), (t.W, t.H));          // the block and 2 px around it
        Assert.True(Near(At(t, 0, 0), White, 2) && Near(At(t, 2, 2), Black, 2));
        var loose = Trim(5);                           // 245 counts as ink now
        // With the speck counted as ink, the box spans x 10–149 and y 10–99, which is 140×90, plus
        // 2 px on each side: 144×94.
        Assert.Equal((144, 94), (loose.W, loose.H));
        // Transparent pixels are never ink, even black ones; a blank page stays whole.
        var clear = PixelTransforms.TrimBorders(Make(300, 200, Page(SKColors.Transparent)), 20);
        Assert.Equal((54, 44), (clear.W, clear.H));
        // With no ink at all, the image comes back at full size.
        var blank = PixelTransforms.TrimBorders(Make(300, 200, (_, _) => White), 20);
        Assert.Equal((300, 200), (blank.W, blank.H));
    }

    [Fact]
    public void Tiff_pages_are_counted_and_read_and_gray_is_written_with_its_dpi()
    {
        var data = MultiPageTiff((64, 48, Red), (30, 40, Blue));
        // Frames are counted from the two directories.
        Assert.Equal(2, TiffCodec.CountFrames(data));
        // The page index is 0-based, so index 2 does not exist and throws.
        var p2 = TiffCodec.Decode(data, 1);
        Assert.Equal((30, 40), (p2.W, p2.H));
        Assert.Equal(Blue, At(p2, 15, 20));
        Assert.Equal(Red, At(TiffCodec.Decode(data, 0), 0, 0));
        Assert.Throws<InvalidDataException>(() => TiffCodec.Decode(data, 2));

        // Two red and two transparent pixels, written as gray at 150 dpi.
        var gray = TiffCodec.Encode(Make(4, 2, (x, _) => x < 2 ? new SKColor(255, 0, 0) : SKColors.Transparent), true, 150);
        using (var tif = Tiff.ClientOpen("g", "r", new MemoryStream(gray), new TiffStream())!)
        {
            Assert.Equal(1, tif.GetField(TiffTag.SAMPLESPERPIXEL)[0].ToInt());
            Assert.Equal(Photometric.MINISBLACK, (Photometric)tif.GetField(TiffTag.PHOTOMETRIC)[0].ToInt());
            Assert.Equal(150, tif.GetField(TiffTag.XRESOLUTION)[0].ToDouble(), 3);
        }
        // Red 255 becomes gray of about 76, as with the luma weight 0.299 × 255.
        Assert.True(Near(At(TiffCodec.Decode(gray, 0), 0, 0), new SKColor(76, 76, 76), 2));
        // RGB output flattens transparency on white.
        Assert.Equal(White, At(TiffCodec.Decode(TiffCodec.Encode(Make(1, 1, (_, _) => SKColors.Transparent), false, 300), 0), 0, 0));
    }
}
