/*
 * Drives the PDF-to-images page end to end in a headless window, and calls the page-range parser
 * and the batch converter directly. Helpers build the inputs. WritePdf makes PDFs whose page gray
 * level tells which page it is, Protected copies the password sample, and Look reads an output's
 * size and centre gray. Dialogs counts each time the window's dialog layer becomes visible, so a
 * test can answer the n-th prompt in the order the program asks. The UI tests change the shared
 * App.Settings, so they set the options they rely on before opening the page.
 */
using System.IO.Compression;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CyneNia.Core;
using CyneNia.Views;
using SkiaSharp;
using Xunit;
using static CyneNia.Core.BatchRunner;

namespace CyneNia.Tests;

/// <summary>"PDF → Imagens": adding PDFs (with passwords), the options and the conversion.</summary>
public class PdfTests
{
    // ---------- helpers ----------

    static string NewDir(string name) => Directory.CreateDirectory(Path.Combine(TestApp.Root, "pdf", name)).FullName;

    /// <summary>A PDF written by the program's own PdfWriter: A4 pages (248×351 px at 30 dpi), page n a
    /// plain gray of 240 − 60n, so a rendered page tells which page it was. The kept protected PDF
    /// (data/protegido_abc.pdf, password "abc") is two such pages.</summary>
    static string WritePdf(string path, int pages)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var pdf = new PdfWriter(path, Path.GetFileNameWithoutExtension(path));
        for (int p = 1; p <= pages; p++)
        {
            // The three colour bytes get the same value, so their order does not matter: page 1 is
            // 180, page 2 is 120 and page 3 is 60, and the fourth byte is opaque alpha.
            var px = new byte[248 * 351 * 4];
            for (int i = 0; i < px.Length; i += 4) { px[i] = px[i + 1] = px[i + 2] = (byte)(240 - 60 * p); px[i + 3] = 255; }
            // At 30 dpi, 248 px is 8.27 in and 351 px is 11.7 in, which is A4. That is why renders
            // at other dpi come out A4-sized.
            pdf.AddJpegPage(ImageEngine.Encode(new Buf(px, 248, 351), OutputFormat.Jpeg, 90, false, 30), 248, 351, false, 30);
        }
        return path;
    }

    /// <summary>A fresh copy of the protected PDF: passwords are remembered per path.</summary>
    static string Protected(string dir, string name)
    {
        var path = Path.Combine(dir, name);
        // Overwriting is allowed, so a rerun over the same folder replaces the earlier copy.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "protegido_abc.pdf"), path, true);
        return path;
    }

    static (int W, int H, byte Gray) Look(string file)
    {
        using var bmp = SKBitmap.Decode(file);
        // Only the red channel of the centre pixel is read. The pages are neutral gray, so it
        // stands for the gray level.
        return (bmp.Width, bmp.Height, bmp.GetPixel(bmp.Width / 2, bmp.Height / 2).Red);
    }

    /// <summary>Answers the n-th dialog of MainWindow's dialog layer as a user would: types the text
    /// and presses OK, or presses "Cancelar" when text is null. Returns the dialog's message.</summary>
    sealed class Dialogs
    {
        readonly MainWindow _w;
        public int Shown { get; private set; }

        public Dialogs(MainWindow w)
        {
            _w = w;
            // Only changes to visible are counted. A dialog that replaces another while the layer
            // stays visible would not add to Shown.
            Find<Grid>(w, "DialogLayer").PropertyChanged += (_, e) =>
            {
                if (e.Property == Visual.IsVisibleProperty && e.NewValue is true) Shown++;
            };
        }

        public async Task<string> Answer(int n, string? text, bool ok = true)
        {
            // Waits until at least n dialogs have appeared, so answers follow the order of the
            // prompts.
            await WaitFor(() => Shown >= n);
            // The message is read before the click that closes the dialog.
            var message = Find<TextBlock>(_w, "DlgMessage").Text ?? "";
            if (text != null) Find<TextBox>(_w, "DlgInput").Text = text;
            // When text is null nothing is typed, and the button is still chosen by ok: DlgOk by
            // default, DlgCancel when ok is false.
            Click(Find<Button>(_w, ok ? "DlgOk" : "DlgCancel"));
            return message;
        }
    }

    static (MainWindow, PdfView) OpenPdfPage()
    {
        // No start-up files are passed in. Checking NavPdf switches the window to the PDF page,
        // which is then looked up by name.
        var w = new MainWindow(Array.Empty<string>()) { Width = 1400, Height = 900 };
        w.Show();
        w.FindControl<RadioButton>("NavPdf")!.IsChecked = true;
        return (w, Find<PdfView>(w, "PdfPage"));
    }

    /// <summary>
    /// Returns a snapshot of the items. Call it again after each change, because the list does not
    /// follow the ListBox.
    /// </summary>
    static List<PdfItem> Items(PdfView page) => Find<ListBox>(page, "PdfList").Items.Cast<PdfItem>().ToList();

    // ---------- the job through the page ----------

    [AvaloniaFact]
    public async Task Pdf_page_converts_pages_2_3_of_a_plain_and_a_protected_pdf_into_subfolders_and_a_zip()
    {
        var dir = NewDir("job");
        var plain = WritePdf(Path.Combine(dir, "tres.pdf"), 3);
        var locked = Protected(dir, "protegido.pdf");
        // Output root, folder opening and grayscale are set explicitly, because App.Settings
        // carries over between tests.
        App.Settings.OutputRoot = NewDir("job-out");
        App.Settings.Pdf.OpenFolderWhenDone = false;
        App.Settings.Pdf.Grayscale = false;
        var (w, page) = OpenPdfPage();
        var dialogs = new Dialogs(w);

        // Options as a user sets them: range, 150 dpi, PNG, ZIP.
        var settings = Find<StackPanel>(page, "SettingsPanel");
        // The last TextBox in the settings panel is taken as the range field. The assertion below
        // confirms that the text reached PageRange.
        settings.GetLogicalDescendants().OfType<TextBox>().Last().Text = "2-3";
        Find<RadioButton>(page, "Dpi150").IsChecked = true;
        settings.GetLogicalDescendants().OfType<RadioButton>().First(r => (string?)r.Content == "PNG").IsChecked = true;
        settings.GetLogicalDescendants().OfType<CheckBox>().First(c => (string?)c.Content == "Gerar arquivo ZIP").IsChecked = true;
        Assert.Equal(("2-3", 150, OutputFormat.Png, true),
            (App.Settings.Pdf.PageRange, App.Settings.Pdf.Dpi, App.Settings.Pdf.Format, App.Settings.Pdf.CreateZip));
        // A4 (210 × 297 mm) at 150 dpi is roughly 1241 × 1754 pixels, the size pages will be
        // rendered at.
        Assert.Contains("1241 × 1754", Find<TextBlock>(page, "DpiHint").Text);

        // Files handed to the program while this page shows; a wrong password asks again.
        w.ReceiveExternal(new[] { plain, locked });
        Assert.Contains("Informe a senha", await dialogs.Answer(1, "errada"));
        Assert.Contains("Senha incorreta", await dialogs.Answer(2, "abc"));
        var convert = Find<Button>(page, "BtnConvert");
        // Loading is asynchronous, so the test waits until both items are read and have thumbnails
        // and the button is enabled.
        await WaitFor(() => Items(page).Count == 2 && Items(page).All(i => i.Ready && i.Thumb != null) && convert.IsEnabled);
        // Info begins with each PDF's total page count: 3 for tres.pdf and 2 for the protected
        // one.
        Assert.Equal(new[] { "3 páginas", "2 páginas" }, Items(page).Select(i => i.Info.Split(" •")[0]));
        // Range 2-3 takes pages 2 and 3 of tres.pdf but only page 2 of the two-page protected PDF,
        // which makes 3 pages.
        Assert.Equal("Converter 3 páginas", Find<TextBlock>(page, "BtnConvertText").Text);

        Click(convert);
        var results = Find<ResultsView>(page, "Results");
        await WaitFor(() => results.IsVisible && !page.IsBusy);
        // Conversion raises no further prompt: the password given while adding is reused.
        Assert.Equal(2, dialogs.Shown);      // asked once, then once again after the wrong one
        Assert.Equal(3, Find<ListBox>(results, "ResultList").ItemCount);

        // There is one batch folder named lote_pdf_…. It holds one subfolder per PDF, named after
        // the file, with pages named by their number in the source, and the zip at its top.
        var batch = Directory.GetDirectories(App.Settings.OutputRoot).Single();
        Assert.StartsWith("lote_pdf_", Path.GetFileName(batch));
        var files = Directory.GetFiles(batch, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(batch, f).Replace('\\', '/')).OrderBy(f => f, StringComparer.Ordinal).ToList();
        Assert.Equal(new[] { "pdf_convertido.zip", "protegido/pagina_002.png", "tres/pagina_002.png", "tres/pagina_003.png" }, files);
        // Expected grays from WritePdf: page 2 is 240 − 120 = 120 and page 3 is 60. The protected
        // PDF's page 2 is also 120.
        foreach (var (file, gray) in new[] { ("tres/pagina_002.png", 120), ("tres/pagina_003.png", 60), ("protegido/pagina_002.png", 120) })
        {
            var (pw, ph, g) = Look(Path.Combine(batch, file));
            Assert.InRange(pw, 1239, 1242); Assert.InRange(ph, 1753, 1756);   // A4 at 150 dpi
            Assert.InRange(g, gray - 4, gray + 4);                            // the right page
        }
        // 150 dpi recorded in the PNG: pHYs of 5906 pixels per metre.
        var png = File.ReadAllBytes(Path.Combine(batch, "tres/pagina_002.png"));
        int phys = png.AsSpan().IndexOf("pHYs"u8);
        // The 4 bytes after the chunk type hold X pixels per metre: 150 / 0.0254 = 5905.5, stored
        // as 5906.
        Assert.Equal(5906, System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(phys + 4)));
        using (var zip = ZipFile.OpenRead(Path.Combine(batch, "pdf_convertido.zip")))
            Assert.Equal(files.Skip(1), zip.Entries.Select(e => e.FullName).OrderBy(f => f, StringComparer.Ordinal));
        w.Close();
    }

    // ---------- the rules it rests on ----------

    [Fact]
    public async Task Page_range_reads_lists_open_ends_and_reversed_bounds_rejects_text_and_a_run_matching_nothing()
    {
        // Input pages are 1-based and results are 0-based. A blank range means every page.
        Assert.Equal(new[] { 0, 1, 2, 3 }, ParseRange("  ", 4));
        Assert.Equal(new[] { 0, 1, 2, 4, 7, 8, 9 }, ParseRange("1-3, 5, 8-", 10));
        Assert.Equal(new[] { 0, 1, 2, 4 }, ParseRange("1-3, 5, 8-", 6));   // an open end past the last page is empty
        // "-2" starts at page 1 and so gives pages 1–2. ';' separates parts just like ','.
        Assert.Equal(new[] { 0, 1, 3 }, ParseRange("-2; 4", 5));
        // 3-1 is read as pages 1 to 3, which gives 0, 1, 2 after 4. The repeated 2 is then
        // dropped.
        Assert.Equal(new[] { 4, 0, 1, 2 }, ParseRange("5, 3-1, 2", 5));   // order given, no repeats
        Assert.Equal(new[] { 1 }, ParseRange("2, 9-12", 3));             // pages past the end drop out
        // A single non-number part makes the whole range invalid.
        Assert.Throws<FormatException>(() => ParseRange("1, dois", 3));

        var pdf = WritePdf(Path.Combine(NewDir("range"), "a.pdf"), 3);
        // Range 7-9 on a 3-page PDF selects nothing, so RunPdfAsync refuses to start.
        var o = new PdfOptions { PageRange = "7-9" };
        await Assert.ThrowsAsync<InvalidOperationException>(() => RunPdfAsync(
            new[] { new PdfJob { Path = pdf, PageCount = 3 } }, o, NewDir("range-out"), null!, CancellationToken.None));
    }

    [AvaloniaFact]
    public async Task Page_shows_an_invalid_range_or_one_matching_nothing_and_disables_converting()
    {
        // The range starts blank because App.Settings is shared with other tests.
        App.Settings.Pdf.PageRange = "";
        var (w, page) = OpenPdfPage();
        page.AddFiles(new[] { WritePdf(Path.Combine(NewDir("state"), "a.pdf"), 3) });
        var convert = Find<Button>(page, "BtnConvert");
        var status = Find<TextBlock>(page, "StatusText");
        await WaitFor(() => convert.IsEnabled);
        Assert.Equal("Converter 3 páginas", Find<TextBlock>(page, "BtnConvertText").Text);

        // Settings changes update the page at once, so the assertions follow without waiting.
        App.Settings.Pdf.PageRange = "1-2, x";
        Assert.False(convert.IsEnabled);
        Assert.Equal("Intervalo de páginas inválido.", status.Text);
        // "5-" on a 3-page PDF parses but selects no page, and it gets a message different from an
        // invalid range.
        App.Settings.Pdf.PageRange = "5-";
        Assert.False(convert.IsEnabled);
        Assert.Equal("Nenhuma página corresponde ao intervalo informado.", status.Text);
        App.Settings.Pdf.PageRange = "3";
        Assert.True(convert.IsEnabled);
        // One page uses the singular form.
        Assert.Equal("Converter 1 página", Find<TextBlock>(page, "BtnConvertText").Text);
        // The range is reset so later tests start from all pages.
        App.Settings.Pdf.PageRange = "";
        w.Close();
    }

    [AvaloniaFact]
    public async Task Password_cancel_leaves_the_pdf_out_three_wrong_ones_give_up_and_a_broken_file_says_why()
    {
        var dir = NewDir("password");
        var canceled = Protected(dir, "cancelado.pdf");
        var wrong = Protected(dir, "errado.pdf");
        var broken = Path.Combine(dir, "quebrado.pdf");
        File.WriteAllText(broken, "isto não é um PDF");
        var good = WritePdf(Path.Combine(dir, "bom.pdf"), 1);
        var (w, page) = OpenPdfPage();
        var dialogs = new Dialogs(w);

        // Prompts come in file order: cancelado, then errado, then the broken file. bom.pdf needs
        // none.
        page.AddFiles(new[] { canceled, wrong, broken, good });
        // Cancelling leaves cancelado.pdf out, with no further message about it.
        Assert.Contains("cancelado.pdf", await dialogs.Answer(1, null, ok: false));
        // errado.pdf gets three tries, and x, y and z are all wrong.
        Assert.Contains("Informe a senha de abertura de \"errado.pdf\"", await dialogs.Answer(2, "x"));
        Assert.Contains("Senha incorreta", await dialogs.Answer(3, "y"));
        Assert.Contains("Senha incorreta", await dialogs.Answer(4, "z"));
        // After the third wrong password the program gives up with a message, which is answered
        // with OK alone.
        Assert.Contains("Não foi possível abrir \"errado.pdf\"", await dialogs.Answer(5, null));
        Assert.Contains("quebrado.pdf", await dialogs.Answer(6, null));
        Assert.Equal("PDF não pôde ser aberto", Find<TextBlock>(w, "DlgTitle").Text);
        // Only the unprotected PDF ends up in the list.
        await WaitFor(() => Items(page).Count == 1 && Items(page)[0].Ready);
        Assert.Equal("bom.pdf", Items(page)[0].Name);
        // Six prompts in all: one for the cancelled file, four for errado.pdf and one for the
        // broken file.
        Assert.Equal(6, dialogs.Shown);
        w.Close();
    }

    [AvaloniaFact]
    public async Task A_dropped_folder_adds_its_pdfs_from_every_subfolder_and_remove_and_clear_empty_the_list()
    {
        var dir = NewDir("drop");
        WritePdf(Path.Combine(dir, "doc10.pdf"), 1);
        WritePdf(Path.Combine(dir, "doc2.pdf"), 1);
        WritePdf(Path.Combine(dir, "sub", "doc1.pdf"), 2);
        File.WriteAllText(Path.Combine(dir, "notas.txt"), "");
        var (w, page) = OpenPdfPage();
        var card = Find<Border>(page, "ListCard");
        Dispatcher.UIThread.RunJobs();     // laid out, so the drop lands on the card

        // The folder goes in as a storage item. DragEnter then Drop at the card's centre act as a
        // user's drag.
        var folder = await w.StorageProvider.TryGetFolderFromPathAsync(dir);
        var data = new DataTransfer();
        data.Add(DataTransferItem.CreateFile(folder!));
        var at = card.TranslatePoint(new Point(card.Bounds.Width / 2, card.Bounds.Height / 2), w)!.Value;
        w.DragDrop(at, RawDragEventType.DragEnter, data, DragDropEffects.Copy);
        w.DragDrop(at, RawDragEventType.Drop, data, DragDropEffects.Copy);
        await WaitFor(() => Items(page).Count == 3 && Items(page).All(i => i.Ready));
        // Top-folder files come in natural order (doc2 before doc10), then the subfolder's.
        // notas.txt is skipped.
        Assert.Equal(new[] { "doc2.pdf", "doc10.pdf", "doc1.pdf" }, Items(page).Select(i => i.Name));
        // 1 + 1 + 2 pages.
        Assert.Equal("Converter 4 páginas", Find<TextBlock>(page, "BtnConvertText").Text);

        // Each item's remove button carries that item as its Tag, which is how the first one is
        // found.
        var remove = Find<ListBox>(page, "PdfList").GetLogicalDescendants().OfType<Button>().First(b => b.Tag == Items(page)[0]);
        Click(remove);
        Assert.Equal(new[] { "doc10.pdf", "doc1.pdf" }, Items(page).Select(i => i.Name));
        // The clear button is found by its tooltip text.
        Click(page.GetLogicalDescendants().OfType<Button>().First(b => (string?)b.GetValue(ToolTip.TipProperty) == "Limpar a lista"));
        Assert.Empty(Items(page));
        Assert.True(Find<Border>(page, "EmptyState").IsVisible);
        w.Close();
    }

    [Fact]
    public async Task Several_pdfs_get_a_subfolder_each_even_with_one_name_one_pdf_writes_in_the_batch_and_a_cancel_makes_no_zip()
    {
        var dir = NewDir("folders");
        var a1 = WritePdf(Path.Combine(dir, "x", "a.pdf"), 1);
        var a2 = WritePdf(Path.Combine(dir, "y", "a.pdf"), 2);
        // A blank range means all pages, written as 96 dpi JPEGs plus a zip.
        var o = new PdfOptions { Dpi = 96, Format = OutputFormat.Jpeg, CreateZip = true, PageRange = "" };

        var two = await RunPdfAsync(new[] { new PdfJob { Path = a1, PageCount = 1 }, new PdfJob { Path = a2, PageCount = 2 } },
            o, NewDir("folders-out"), null!, CancellationToken.None);
        using (var zip = ZipFile.OpenRead(two.ZipPath!))
            Assert.Equal(new[] { "a/pagina_001.jpg", "a_2/pagina_001.jpg", "a_2/pagina_002.jpg" }, zip.Entries.Select(e => e.FullName).OrderBy(f => f, StringComparer.Ordinal));
        Assert.True(File.Exists(Path.Combine(two.Folder, "a_2", "pagina_002.jpg")));

        o.Grayscale = true;
        // The output root is the same, yet each run makes a new batch folder.
        var one = await RunPdfAsync(new[] { new PdfJob { Path = a2, PageCount = 2 } }, o, NewDir("folders-out"), null!, CancellationToken.None);
        Assert.NotEqual(two.Folder, one.Folder);
        // A single PDF writes its pages straight into the batch folder, with no subfolder.
        Assert.Equal(new[] { "pagina_001.jpg", "pagina_002.jpg", "pdf_convertido.zip" },
            Directory.GetFiles(one.Folder).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
        using (var codec = SKCodec.Create(Path.Combine(one.Folder, "pagina_001.jpg")))
            Assert.Equal(SKColorType.Gray8, codec.Info.ColorType);
        var (pw, ph, _) = Look(Path.Combine(one.Folder, "pagina_001.jpg"));
        Assert.InRange(pw, 792, 795); Assert.InRange(ph, 1122, 1125);          // A4 at 96 dpi

        var canceled = await RunPdfAsync(new[] { new PdfJob { Path = a1, PageCount = 1 } }, o, NewDir("folders-out"),
            null!, new CancellationToken(true));
        Assert.True(canceled.Canceled);
        Assert.Null(canceled.ZipPath);
        Assert.Empty(Directory.GetFiles(canceled.Folder));
    }
}
