/*
 * Runs two kinds of batch job into a new timestamped folder under an output root: converting a
 * list of image sources, and rasterizing pages of PDF files. Each run first builds every output
 * name or path in order on one thread. Then up to Workers tasks fill a results array, each task
 * writing only its own slot. A per-item failure is recorded in that item's result and does not
 * stop the batch. Once every started task has finished and the run was not canceled, the image run
 * can build a PDF from temporary JPEG parts, and either run can zip its successful outputs.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using CyneNia.Core;

namespace CyneNia.Core;

public static class BatchRunner
{
    /// <summary>
    /// The characters that Sanitize replaces with '_': the listed reserved path characters plus
    /// every control character from 0 to 31.
    /// </summary>
    static readonly char[] Invalid = "<>:\"/\\|?*".ToCharArray().Concat(Enumerable.Range(0, 32).Select(i => (char)i)).ToArray();

    // Libera 1 core para o resto do sistema, no máximo 4.
    static int Workers => Math.Clamp(Environment.ProcessorCount - 1, 1, 4);

    // ============================ IMAGENS ============================
    public static async Task<BatchSummary> RunImagesAsync(IReadOnlyList<SourceRef> items, ProcessOptions options,
        string outputRoot, IProgress<BatchProgress> progress, CancellationToken ct)
    {
        // The workers only read from this Clone() result, never from the caller's instance.
        options = options.Clone();
        var sw = Stopwatch.StartNew();
        var summary = new BatchSummary { Folder = CreateBatchFolder(outputRoot, "lote") };
        // The time is taken once, so {data} and {hora} expand to the same value for every item in
        // the batch.
        var now = DateTime.Now;
        string ext = ImageEngine.Extension(options.Format);

        // Nomes calculados antecipadamente é o que faz a ordem ser preservada mesmo com N workers.
        var names = new string[items.Count];
        // Names are compared with their extension and without regard to case. If three items all
        // build "foto" with ".jpg", they get "foto.jpg", "foto_2.jpg" and "foto_3.jpg", because k
        // starts again at 2 for each item.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < items.Count; i++)
        {
            string baseName = BuildName(options.NamePattern, options, items[i], i, now);
            string n = baseName;
            int k = 2;
            while (!used.Add(n + ext)) { n = $"{baseName}_{k}"; k++; }
            names[i] = n + ext;
        }

        // The temporary parts folder exists only when CreatePdf is set. Each part is named by its
        // zero-padded item index, so the PDF step can read the parts back in item order.
        string? pdfParts = options.CreatePdf ? Directory.CreateDirectory(Path.Combine(summary.Folder, ".pdf_tmp")).FullName : null;
        var results = new BatchItemResult?[items.Count];
        // Both arrays are indexed like items. Because each task writes only slot i, no lock is
        // needed.
        var pdfInfo = new (int w, int h, bool gray)[items.Count];
        int done = 0;
        progress?.Report(new BatchProgress(0, items.Count, "Iniciando…"));

        var tasks = new List<Task>();
        // Each loop pass waits for a free slot before it starts a task, and the task releases the
        // slot in its finally. This keeps at most Workers items running at once.
        using var gate = new SemaphoreSlim(Workers);
        try
        {
            for (int idx = 0; idx < items.Count; idx++)
            {
                int i = idx;
                // If cancellation comes while waiting here, the exception leaves the scheduling
                // loop and the run is marked canceled. Tasks that already started are still
                // awaited below.
                await gate.WaitAsync(ct).ConfigureAwait(false);
                tasks.Add(Task.Run(() =>
                {
                    try
                    {
                        var res = new BatchItemResult { SourceName = SourceDisplayName(items[i]) };
                        try
                        {
                            // Queued items stop before doing any work once cancellation is
                            // requested. The exception is rethrown below, so it is not recorded as
                            // an item error.
                            ct.ThrowIfCancellationRequested();
                            var pr = ImageEngine.Process(items[i], options, i);
                            // The out value is stored as QualityUsed, so the result reports the
                            // quality EncodeFinal ended up with instead of options.Quality.
                            var bytes = ImageEngine.EncodeFinal(pr, options.Format, options.Quality, options.MaxFileKB, out int q);
                            string outPath = Path.Combine(summary.Folder, names[i]);
                            File.WriteAllBytes(outPath, bytes);
                            res.OutputPath = outPath;
                            res.Size = bytes.Length;
                            res.Width = pr.Width; res.Height = pr.Height;
                            res.QualityUsed = q;

                            if (pdfParts != null)
                            {
                                // When the output is already JPEG, the same bytes become the PDF
                                // page. Other formats are encoded again with EncodeForPdf.
                                var pdfBytes = options.Format == OutputFormat.Jpeg ? bytes : ImageEngine.EncodeForPdf(pr, options.Quality);
                                File.WriteAllBytes(Path.Combine(pdfParts, $"{i:D6}.jpg"), pdfBytes);
                                pdfInfo[i] = (pr.Width, pr.Height, pr.Gray);
                            }
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex)
                        {
                            // The failure is kept on the item's result and the loop goes on, so
                            // slot i is filled even when processing fails.
                            res.Error = ex.Message;
                            Log.Write($"Erro ao processar {items[i].Path} [{items[i].Index}]", ex);
                        }
                        results[i] = res;
                        // done counts finished items, not indexes. Progress therefore rises
                        // steadily even though items finish out of order.
                        int n = Interlocked.Increment(ref done);
                        progress?.Report(new BatchProgress(n, items.Count, res.Ok ? $"Processada: {res.Name}" : $"Falha: {res.SourceName}"));
                    }
                    finally { gate.Release(); }
                }, ct));
            }
        }
        catch (OperationCanceledException) { summary.Canceled = true; }
        // This waits for every task that started, including after cancellation. An exception other
        // than cancellation reaches the caller unless the token was canceled.
        try { await Task.WhenAll(tasks).ConfigureAwait(false); }
        catch (OperationCanceledException) { summary.Canceled = true; }
        catch (Exception ex) when (ct.IsCancellationRequested) { summary.Canceled = true; Log.Write("Lote cancelado", ex); }

        // A null slot belongs to an item that never started because of cancellation. Filtering
        // them out keeps the remaining results in input order.
        summary.Items.AddRange(results.Where(r => r != null)!);

        if (!summary.Canceled)
        {
            // Items are walked by index and any missing part file is skipped, so the PDF holds
            // only the successful items, in their original order.
            if (pdfParts != null && summary.Items.Any(r => r.Ok))
            {
                progress?.Report(new BatchProgress(done, items.Count, "Gerando PDF…"));
                // A blank PdfName becomes "documento.pdf". Otherwise the name is sanitized first,
                // so "Relatório: março" becomes "Relatório_ março.pdf".
                string pdfName = Sanitize(string.IsNullOrWhiteSpace(options.PdfName) ? "documento" : options.PdfName) + ".pdf";
                summary.PdfPath = Path.Combine(summary.Folder, pdfName);
                await Task.Run(() =>
                {
                    using var pdf = new PdfWriter(summary.PdfPath, Path.GetFileNameWithoutExtension(pdfName));
                    for (int i = 0; i < items.Count; i++)
                    {
                        string part = Path.Combine(pdfParts, $"{i:D6}.jpg");
                        if (!File.Exists(part)) continue;
                        pdf.AddJpegPage(File.ReadAllBytes(part), pdfInfo[i].w, pdfInfo[i].h, pdfInfo[i].gray, options.Dpi);
                    }
                }).ConfigureAwait(false);
            }
            if (options.CreateZip && summary.Items.Any(r => r.Ok))
            {
                progress?.Report(new BatchProgress(done, items.Count, "Compactando ZIP…"));
                // Entries are stored flat by file name, and the PDF is added when one was built.
                var files = summary.Items.Where(r => r.Ok).Select(r => r.OutputPath!).ToList();
                if (summary.PdfPath != null) files.Add(summary.PdfPath);
                summary.ZipPath = Path.Combine(summary.Folder, "processadas.zip");
                await Task.Run(() => CreateZip(summary.ZipPath, files)).ConfigureAwait(false);
            }
        }
        // This cleanup also runs after cancellation, and any error during deletion is ignored. An
        // exception thrown earlier in the method skips it.
        if (pdfParts != null) { try { Directory.Delete(pdfParts, true); } catch { } }
        sw.Stop();
        // The elapsed time covers the PDF and ZIP steps too, not just the item processing.
        summary.Elapsed = sw.Elapsed;
        return summary;
    }

    // ============================== PDF ==============================
    public sealed class PdfJob
    {
        public string Path { get; init; } = "";
        /// <summary>
        /// ParseRange uses this to bound the selected pages, and it sets how wide the zero-padded
        /// page numbers are.
        /// </summary>
        public int PageCount { get; init; }
    }

    public static async Task<BatchSummary> RunPdfAsync(IReadOnlyList<PdfJob> pdfs, PdfOptions options,
        string outputRoot, IProgress<BatchProgress> progress, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var summary = new BatchSummary { Folder = CreateBatchFolder(outputRoot, "lote_pdf") };
        string ext = ImageEngine.Extension(options.Format);

        // Uma unidade de trabalho = uma página. Prepara tudo aqui com nomes únicos.
        var work = new List<(PdfJob job, int page, string outPath)>();
        var usedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in pdfs)
        {
            // A malformed range throws a FormatException here, after the batch folder has already
            // been created.
            var pages = BatchRunner.ParseRange(options.PageRange, p.PageCount);
            string baseFolder = Sanitize(Path.GetFileNameWithoutExtension(p.Path));
            string folder = baseFolder;
            int fk = 2;
            // Folder names are compared without regard to case. Two files both named "scan.pdf"
            // from different directories get "scan" and "scan_2".
            while (!usedFolders.Add(folder)) { folder = $"{baseFolder}_{fk}"; fk++; }

            // With a single PDF, pages go straight into the batch folder and the subfolder name is
            // not used.
            string dir = pdfs.Count == 1 ? summary.Folder : Directory.CreateDirectory(Path.Combine(summary.Folder, folder)).FullName;
            // The page number is padded to at least three digits. For a 1250-page file, page index
            // 7 becomes "pagina_0008" plus the extension.
            int digits = Math.Max(3, p.PageCount.ToString().Length);
            foreach (int pg in pages)
                work.Add((p, pg, Path.Combine(dir, $"pagina_{(pg + 1).ToString().PadLeft(digits, '0')}{ext}")));
        }
        // This fires when the range selects nothing in any file, for example "8-" on five-page
        // PDFs. Any folders already created stay on disk.
        if (work.Count == 0) throw new InvalidOperationException("Nenhuma página corresponde ao intervalo informado.");

        var results = new BatchItemResult?[work.Count];
        int done = 0;
        progress?.Report(new BatchProgress(0, work.Count, "Iniciando…"));

        var tasks = new List<Task>();
        using var gate = new SemaphoreSlim(Workers);
        try
        {
            for (int idx = 0; idx < work.Count; idx++)
            {
                int i = idx;
                // The tuple is split outside the lambda so each task captures its own job, page
                // and path.
                var (job, page, outPath) = work[i];
                await gate.WaitAsync(ct).ConfigureAwait(false);
                tasks.Add(Task.Run(() =>
                {
                    try
                    {
                        var res = new BatchItemResult { SourceName = $"{Path.GetFileName(job.Path)} — pág. {page + 1}" };
                        try
                        {
                            ct.ThrowIfCancellationRequested();
                            var buf = PdfRasterizer.RenderPage(job.Path, page, options.Dpi);
                            var bytes = ImageEngine.Encode(buf, options.Format, options.Quality, options.Grayscale, options.Dpi);
                            File.WriteAllBytes(outPath, bytes);
                            res.OutputPath = outPath;
                            res.Size = bytes.Length;
                            res.Width = buf.W; res.Height = buf.H;
                            // Encode returns no quality of its own, so the configured quality is
                            // what gets reported.
                            res.QualityUsed = options.Quality;
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex)
                        {
                            res.Error = ex.Message;
                            Log.Write($"Erro ao converter {job.Path} página {page + 1}", ex);
                        }
                        results[i] = res;
                        int n = Interlocked.Increment(ref done);
                        progress?.Report(new BatchProgress(n, work.Count, res.Ok ? $"Convertida: {res.SourceName}" : $"Falha: {res.SourceName}"));
                    }
                    finally { gate.Release(); }
                }, ct));
            }
        }
        catch (OperationCanceledException) { summary.Canceled = true; }
        try { await Task.WhenAll(tasks).ConfigureAwait(false); }
        catch (OperationCanceledException) { summary.Canceled = true; }
        catch (Exception ex) when (ct.IsCancellationRequested) { summary.Canceled = true; Log.Write("Conversão cancelada", ex); }

        summary.Items.AddRange(results.Where(r => r != null)!);

        if (!summary.Canceled && options.CreateZip && summary.Items.Any(r => r.Ok))
        {
            progress?.Report(new BatchProgress(done, work.Count, "Compactando ZIP…"));
            summary.ZipPath = Path.Combine(summary.Folder, "pdf_convertido.zip");
            // Entry names are made relative to the batch folder, such as "scan_2/pagina_001.png".
            // With a single PDF they are bare file names.
            var files = summary.Items.Where(r => r.Ok).Select(r => r.OutputPath!).ToList();
            // Mantém a estrutura de pastas quando há vários PDFs.
            await Task.Run(() => CreateZip(summary.ZipPath, files, baseDir: summary.Folder)).ConfigureAwait(false);
        }
        sw.Stop();
        summary.Elapsed = sw.Elapsed;
        return summary;
    }

    // ============================ ARQUIVOS ============================
    public static string Sanitize(string name)
    {
        var sb = new StringBuilder();
        // A null name is treated as empty. After the characters are replaced, surrounding
        // whitespace and trailing dots are removed, so " a/b. " becomes "a_b".
        foreach (char c in name ?? "") sb.Append(Array.IndexOf(Invalid, c) >= 0 ? '_' : c);
        return sb.ToString().Trim().TrimEnd('.');
    }

    public static string CreateBatchFolder(string root, string prefix)
    {
        Directory.CreateDirectory(root);
        // The timestamp only goes down to the second. A second batch started in the same second
        // gets the suffix "_2", then "_3", and so on.
        string name = $"{prefix}_{DateTime.Now:yyyyMMdd_HHmmss}";
        string full = Path.Combine(root, name);
        int k = 2;
        while (Directory.Exists(full)) { full = Path.Combine(root, $"{name}_{k}"); k++; }
        Directory.CreateDirectory(full);
        return full;
    }

    public static string SourceDisplayName(SourceRef s)
    {
        string stem = Path.GetFileNameWithoutExtension(s.Path);
        // PDF pages always get "_p" with the 1-based index, so index 0 of "doc.pdf" gives
        // "doc_p1". Other sources get "_q" only when Index is above 0, so "foto.tif" gives "foto"
        // at index 0 and "foto_q3" at index 2.
        if (s.Kind == SourceKind.PdfPage) return $"{stem}_p{s.Index + 1}";
        return s.Index > 0 ? $"{stem}_q{s.Index + 1}" : stem;
    }

    /// <summary>Monta o nome final a partir do padrão, com todos os tokens.</summary>
    public static string BuildName(string pattern, ProcessOptions o, SourceRef s, int index, DateTime now)
    {
        if (string.IsNullOrWhiteSpace(pattern)) pattern = "img_{n}";
        // Tokens are matched without regard to case, and the expanded text is sanitized
        // afterwards. For example, "{nome}-{i}" for "foto.tif" at batch position 4 gives "foto-5".
        string r = pattern
            .Replace("{n}", o.FormatNumber(index), StringComparison.OrdinalIgnoreCase)
            .Replace("{i}", (index + 1).ToString(), StringComparison.OrdinalIgnoreCase)
            .Replace("{nome}", SourceDisplayName(s), StringComparison.OrdinalIgnoreCase)
            .Replace("{legenda}", o.BuildCaption(index), StringComparison.OrdinalIgnoreCase)
            .Replace("{data}", now.ToString("yyyyMMdd"), StringComparison.OrdinalIgnoreCase)
            .Replace("{hora}", now.ToString("HHmmss"), StringComparison.OrdinalIgnoreCase);
        r = Sanitize(r);
        // If sanitizing removes everything, the fallback is built from the 1-based batch position,
        // such as "img_5".
        return string.IsNullOrWhiteSpace(r) ? $"img_{index + 1}" : r;
    }

    /// <summary>"1-5,8,12-". Vazio = tudo. Índices devolvidos são base zero, sem repetição, na ordem informada.</summary>
    public static List<int> ParseRange(string? range, int pageCount)
    {
        var list = new List<int>();
        if (string.IsNullOrWhiteSpace(range))
        {
            for (int i = 0; i < pageCount; i++) list.Add(i);
            return list;
        }
        // Both commas and semicolons separate entries, and empty entries are skipped.
        foreach (var part in range.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var p = part.Trim();
            int from, to;
            if (p.Contains('-'))
            {
                // Only the first two pieces are read, so "1-2-3" is treated as 1 to 2.
                var ab = p.Split('-');
                // A missing start means page 1 and a missing end means the last page. So "12-"
                // reads as 12..pageCount and "-5" reads as 1..5; any other bound must be a number.
                from = ab[0].Trim() == "" ? 1 : int.TryParse(ab[0].Trim(), out var x) ? x : throw new FormatException($"Intervalo de páginas inválido: \"{p}\"");
                to = ab[1].Trim() == "" ? int.MaxValue : int.TryParse(ab[1].Trim(), out var y) ? y : throw new FormatException($"Intervalo de páginas inválido: \"{p}\"");   // open end: clipped to the last page below, so "8-" on 5 pages is empty
            }
            else if (int.TryParse(p, out var single)) from = to = single;
            else throw new FormatException($"Intervalo de páginas inválido: \"{p}\"");
            // Reversed bounds are swapped, so "5-2" selects pages 2 to 5.
            if (from > to) (from, to) = (to, from);
            // Bounds are clipped to the range 1..pageCount and then made zero-based. A page
            // already in the list is skipped, so on ten pages "3,1-4" gives [2,0,1,3].
            for (int i = Math.Max(1, from); i <= Math.Min(pageCount, to); i++)
                if (!list.Contains(i - 1)) list.Add(i - 1);
        }
        return list;
    }

    internal static void CreateZip(string zipPath, IEnumerable<string> files, string? baseDir = null)
    {
        // ZipFile.Open in Create mode needs a new file, so an old archive with the same name is
        // deleted first.
        if (File.Exists(zipPath)) File.Delete(zipPath);
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        foreach (var f in files)
        {
            // Backslashes are turned into '/' to give portable entry paths. Without baseDir, only
            // the file name is kept.
            string entry = baseDir != null ? Path.GetRelativePath(baseDir, f).Replace('\\', '/') : Path.GetFileName(f);
            // TIFF e BMP são comprimidos; os demais formatos já são comprimidos e vão sem compressão.
            var level = Path.GetExtension(f).ToLowerInvariant() is ".tif" or ".bmp"
                ? CompressionLevel.Optimal : CompressionLevel.NoCompression;
            zip.CreateEntryFromFile(f, entry, level);
        }
    }

    public static string FormatBytes(long bytes)
    {
        // The units step by 1024, and the decimal separator follows the current culture. For
        // example, 1536 gives "1.5 KB", or "1,5 KB" in pt-BR, and 1048576 gives "1 MB".
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:0.#} KB";
        if (bytes < 1024L * 1024 * 1024) return $"{bytes / 1024.0 / 1024:0.##} MB";
        return $"{bytes / 1024.0 / 1024 / 1024:0.##} GB";
    }
}

/// <summary>Pixels + metadados de uma foto já processada (antes da compressão final).</summary>
public sealed class ProcessResult
{
    public Buf Image { get; init; }
    public bool Gray { get; init; }
    /// <summary>
    /// Width and Height are read from Image, so they always match the stored pixels.
    /// </summary>
    public int Width => Image.W;
    public int Height => Image.H;
    public double Dpi { get; init; }
}
