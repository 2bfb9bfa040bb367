/*
 * Turns image files, TIFF frames and PDF pages into Buf pixel arrays in unpremultiplied BGRA. It
 * composes them onto a sized canvas with an optional caption bar and encodes the result as JPEG,
 * PNG or TIFF. Loading runs from Load or LoadThumbnail through DecodeBytes or PdfRasterizer, then
 * PixelTransforms edits, then Downscale. Process fits the picture and draws the caption, and
 * EncodeFinal or EncodeForPdf turn it into bytes, with Encode handing DPI stamping to ImageMeta.
 * FromSk and ToSk convert between Buf and SkiaSharp wherever Skia drawing or resizing is needed.
 */
using System.Runtime.InteropServices;
using PDFtoImage;
using SkiaSharp;

namespace CyneNia.Core;

/// <summary>Carregamento (lazy), decodificação e exportação das imagens.</summary>
public static class ImageEngine
{
    /// <summary>
    /// IsImage compares lowercased extensions against these entries, so they must stay lowercase
    /// with the leading dot.
    /// </summary>
    public static readonly string[] ImageExtensions =
        [".jpg", ".jpeg", ".jfif", ".jpe", ".png", ".bmp", ".gif", ".tif", ".tiff", ".webp", ".heic", ".heif", ".ico"];

    public static bool IsPdf(string path) =>
        string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase);

    public static bool IsImage(string path) =>
        ImageExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    public static bool IsTiff(string path)
    {
        var e = Path.GetExtension(path).ToLowerInvariant();
        return e is ".tif" or ".tiff";
    }

    /// <summary>
    /// Any format other than Png and Tiff maps to .jpg, which matches Encode treating every other
    /// format as JPEG.
    /// </summary>
    public static string Extension(OutputFormat f) => f switch
    {
        OutputFormat.Png => ".png",
        OutputFormat.Tiff => ".tif",
        _ => ".jpg",
    };

    // ---------------------------- conversão SK ---------------------------------

    public static SKColor ParseColor(string? hex, SKColor fallback)
    {
        // Accepts values with or without the leading hash, so "ff8800" becomes "#ff8800". Blank or
        // unparseable input yields the fallback instead of throwing.
        if (string.IsNullOrWhiteSpace(hex)) return fallback;
        hex = hex.Trim();
        if (!hex.StartsWith("#")) hex = "#" + hex;
        return SKColor.TryParse(hex, out var c) ? c : fallback;
    }

    public static Buf FromSk(SKBitmap bmp)
    {
        // Pins a managed array so Skia can write into it, asking ReadPixels for unpremultiplied
        // BGRA rows packed at exactly w*4 bytes, which is the layout every Buf uses. The handle is
        // freed even when the conversion throws.
        int w = bmp.Width, h = bmp.Height;
        var px = new byte[w * h * 4];
        var handle = GCHandle.Alloc(px, GCHandleType.Pinned);
        try
        {
            using var image = SKImage.FromBitmap(bmp);
            if (image is null || !image.ReadPixels(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Unpremul), handle.AddrOfPinnedObject(), w * 4))
                throw new InvalidDataException("Não foi possível converter a imagem.");
        }
        finally { handle.Free(); }
        return new Buf(px, w, h);
    }

    public static SKBitmap ToSk(Buf b)
    {
        // Expects Px to hold W*H*4 bytes in the same BGRA layout that FromSk produces. The caller
        // owns and disposes the returned bitmap.
        var bmp = new SKBitmap(new SKImageInfo(b.W, b.H, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        Marshal.Copy(b.Px, 0, bmp.GetPixels(), b.Px.Length);
        return bmp;
    }

    public static void FlattenOnWhite(Buf b)
    {
        var px = b.Px;
        // Blends each non-opaque pixel over white in place and then marks it opaque. For example,
        // a black channel at alpha 128 becomes (0*128 + 255*127)/255 = 127. Fully opaque pixels
        // are skipped.
        for (int i = 0; i < px.Length; i += 4)
        {
            int a = px[i + 3];
            if (a == 255) continue;
            int inv = 255 - a;
            px[i] = (byte)((px[i] * a + 255 * inv) / 255);
            px[i + 1] = (byte)((px[i + 1] * a + 255 * inv) / 255);
            px[i + 2] = (byte)((px[i + 2] * a + 255 * inv) / 255);
            px[i + 3] = 255;
        }
    }

    // --------------------------- decodificação ---------------------------------

    /// <summary>Decodifica bytes respeitando orientação EXIF, reduzindo à resolução necessária.</summary>
    public static Buf DecodeBytes(byte[] data, int maxWidth = 0, bool autoOrient = true, int frame = 0)
    {
        // TIFF data bypasses Skia and goes to TiffCodec, which picks the frame. The EXIF origin is
        // not passed to Orient on this path.
        if (TiffCodec.IsTiff(data)) return Downscale(TiffCodec.Decode(data, frame), maxWidth);

        using var codec = SKCodec.Create(new SKMemoryStream(data)) ?? throw new InvalidDataException("Formato de imagem não suportado.");
        // With autoOrient off, the value 1 (EXIF's upright orientation) is passed on instead of
        // the file's own tag.
        int origin = autoOrient ? (int)codec.EncodedOrigin : 1;
        var info = codec.Info.WithColorType(SKColorType.Bgra8888).WithAlphaType(SKAlphaType.Unpremul);

        // Decodificação reduzida (JPEG 1/2, 1/4, 1/8) muito mais rápida para thumbnails.
        SKBitmap? bmp = null;
        try
        {
            // Reduced decoding is tried only when the source is more than twice the wanted width.
            // For example, 4000 px with maxWidth 300 requests scale 0.075, the codec returns a
            // size it can decode, and Downscale then trims the result to 300.
            if (maxWidth > 0 && info.Width > maxWidth * 2)
            {
                var scaled = codec.GetScaledDimensions((float)maxWidth / info.Width);
                var subInfo = info.WithSize(scaled.Width, scaled.Height);
                var sub = new SKBitmap(subInfo);
                var sres = codec.GetPixels(subInfo, sub.GetPixels());
                // IncompleteInput still leaves pixels for the decoded part, so it is accepted. Any
                // other result disposes the reduced bitmap and falls through to a full-size
                // decode.
                if (sres == SKCodecResult.Success || sres == SKCodecResult.IncompleteInput) bmp = sub;
                else sub.Dispose();
            }
            if (bmp is null)
            {
                bmp = new SKBitmap(info);
                var res = codec.GetPixels(info, bmp.GetPixels());
                if (res != SKCodecResult.Success && res != SKCodecResult.IncompleteInput)
                    throw new InvalidDataException("Não foi possível ler a imagem (" + res + ").");
            }

            // Orientation is applied before the final Downscale, so maxWidth limits the width of
            // the upright image.
            var buf = FromSk(bmp);
            buf = PixelTransforms.Orient(buf, origin, 0);
            return Downscale(buf, maxWidth);
        }
        finally { bmp?.Dispose(); }
    }

    private static byte[] ReadFileBytes(string path)
    {
        // Non-HEIC files, and HEIC files on other systems, return the raw file bytes for
        // DecodeBytes to handle.
        var data = File.ReadAllBytes(path);
        // HEIC/HEIF: sips (built-in no macOS) converte p/ JPEG.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if ((ext is ".heic" or ".heif") && OperatingSystem.IsMacOS())
        {
            // A GUID-based temp name keeps concurrent conversions from colliding. The finally
            // block deletes the file whether or not sips wrote it.
            var tmp = Path.Combine(Path.GetTempPath(), "evvotro-" + Guid.NewGuid().ToString("N") + ".jpg");
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo("/usr/bin/sips")
                {
                    UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
                };
                foreach (var arg in new[] { "-s", "format", "jpeg", "-s", "formatOptions", "95", path, "--out", tmp })
                    psi.ArgumentList.Add(arg);
                using var p = System.Diagnostics.Process.Start(psi)!;
                // Waits up to 30 seconds. If sips has not produced the output file, the original
                // HEIC bytes are returned unchanged.
                p.WaitForExit(30000);
                if (File.Exists(tmp)) data = File.ReadAllBytes(tmp);
            }
            finally { try { File.Delete(tmp); } catch { /* ignore */ } }
        }
        return data;
    }

    // ------------------------ carregamento app -------------------------------

    public static int CountTiffFrames(string path) => TiffCodec.CountFrames(File.ReadAllBytes(path));

    /// <summary>Bitmap bruto de uma fonte (sem edições de quadro), orientado. Chamar fora da UI thread.</summary>
    public static Buf Load(SourceRef s, bool autoOrient, int pdfDpi)
    {
        // PDF pages are rasterized at pdfDpi. Any other source is decoded at full size, with Index
        // selecting the TIFF frame.
        Buf buf = s.Kind == SourceKind.PdfPage
            ? PdfRasterizer.RenderPage(s.Path, s.Index, pdfDpi)
            : DecodeBytes(ReadFileBytes(s.Path), autoOrient: autoOrient, frame: s.Index);
        // Origin 1 is passed because EXIF orientation was already handled during decoding, so only
        // s.Rotation is added here.
        return PixelTransforms.Orient(buf, 1, s.Rotation); // rotação manual do quadro
    }

    /// <summary>Bitmap com todas as edições por-imagem aplicadas (recorte/retoque/etc.).</summary>
    public static Buf LoadEdited(SourceRef s, bool autoOrient, int pdfDpi, bool withEnhance = true)
        => PixelTransforms.ApplyEdits(Load(s, autoOrient, pdfDpi), s, withEnhance);

    /// <summary>Thumbnail rápido (com edições; rasteriza o PDF a 72 dpi na largura pedida).</summary>
    public static Buf LoadThumbnail(SourceRef s, int width, bool autoOrient = true)
    {
        // Edited sources are decoded larger so crops keep detail. For example, width 200 decodes
        // at the 900 floor and width 400 at 1200, and both are cut back to width at the end.
        int decodeW = s.HasEdits ? Math.Max(width * 3, 900) : width; // dá margem p/ recortar/girar antes de reduzir
        Buf buf = s.Kind == SourceKind.PdfPage
            ? PdfRasterizer.RenderPage(s.Path, s.Index, 72, thumbWidth: decodeW)
            : DecodeBytes(ReadFileBytes(s.Path), maxWidth: decodeW, autoOrient, frame: s.Index);
        buf = PixelTransforms.Orient(buf, 1, s.Rotation);
        // Edits run on the already rotated buffer, the same order LoadEdited uses on top of Load.
        if (s.HasEdits) buf = PixelTransforms.ApplyEdits(buf, s);
        return Downscale(buf, width);
    }

    /// <summary>Reduz um buffer mantendo proporção (máx. largura/altura). Não amplia.</summary>
    public static Buf Downscale(Buf b, int maxWidth, int maxHeight = 0)
    {
        // Takes the tighter of the two ratios and never enlarges. For example, 4000x3000 with
        // maxWidth 1000 gives scale 0.25 and 1000x750. A limit of 0 is ignored, and an image that
        // already fits is returned as the same instance.
        double scale = 1.0;
        if (maxWidth > 0) scale = Math.Min(scale, (double)maxWidth / b.W);
        if (maxHeight > 0) scale = Math.Min(scale, (double)maxHeight / b.H);
        if (scale >= 1.0) return b;
        int w = Math.Max(1, (int)Math.Round(b.W * scale));
        int h = Math.Max(1, (int)Math.Round(b.H * scale));
        return Resize(b, w, h);
    }

    public static Buf Resize(Buf b, int w, int h)
    {
        using var src = ToSk(b);
        // Resamples with high-quality filtering into the same unpremultiplied BGRA layout, then
        // copies the result into a fresh Buf.
        using var res = src.Resize(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Unpremul), SKFilterQuality.High)
            ?? throw new InvalidOperationException("Falha ao redimensionar.");
        return FromSk(res);
    }

    // --------------------------- processamento -------------------------------

    public static ProcessResult Process(SourceRef source, ProcessOptions o, int index, Buf? preloaded = null)
    {
        // A preloaded buffer replaces LoadEdited and is used as-is, so edits are not applied to it
        // here. Border trimming runs either way.
        var img = preloaded ?? LoadEdited(source, o.AutoOrient, o.PdfImportDpi);
        if (o.TrimBorders) img = PixelTransforms.TrimBorders(img, o.TrimTolerance);

        // Clamping to at least 1 keeps the ratio divisions below from dividing by zero.
        int w = Math.Max(1, img.W), h = Math.Max(1, img.H);

        // Retângulo de destino da foto (no espaço da área-imagem).
        int outW, outH;
        SKRect dst;
        switch (o.Mode)
        {
            // Stretch draws the whole picture into the target box, ignoring aspect ratio.
            case FitMode.Stretch:
                outW = o.Width; outH = o.Height;
                dst = new SKRect(0, 0, outW, outH);
                break;
            // Fill scales by the larger ratio and centres the overflow, which the clip later cuts
            // off. For example, 4000x3000 into 1200x800 scales by 0.3 to 1200x900, placed at y =
            // -50.
            case FitMode.Fill:
            {
                outW = o.Width; outH = o.Height;
                double sf = Math.Max((double)outW / w, (double)outH / h);
                float fw = (float)(w * sf), fh = (float)(h * sf);
                dst = SKRect.Create((outW - fw) / 2f, (outH - fh) / 2f, fw, fh);
                break;
            }
            // CompressOnly keeps the picture at its own pixel size with no scaling.
            case FitMode.CompressOnly:
                outW = w; outH = h;
                dst = new SKRect(0, 0, w, h);
                break;
            // With MaxSide 2000, a 4000x3000 picture scales by 0.5 to 2000x1500. A smaller picture
            // keeps its size unless AllowUpscale replaces the scale with the uncapped ratio.
            case FitMode.MaxSide:
            {
                // limita o lado maior a MaxSide (e a 1x se não amplia)
                double scale = Math.Min(1.0, o.MaxSide / (double)Math.Max(w, h));
                if (o.AllowUpscale) scale = (double)o.MaxSide / Math.Max(w, h);
                outW = Math.Max(1, (int)Math.Round(w * scale));
                outH = Math.Max(1, (int)Math.Round(h * scale));
                dst = new SKRect(0, 0, outW, outH);
                break;
            }
            // Fit uses the smaller ratio, capped at 1 without AllowUpscale, and centres on whole
            // pixels. For example, 4000x3000 into 1200x800 gives 0.2667, a 1067x800 picture at x =
            // floor(66.5) = 66.
            default: // Fit
            {
                outW = o.Width; outH = o.Height;
                double sf = Math.Min((double)outW / w, (double)outH / h);
                if (!o.AllowUpscale) sf = Math.Min(1.0, sf);
                float tw = (float)Math.Max(1, Math.Round(w * sf));
                float th = (float)Math.Max(1, Math.Round(h * sf));
                dst = SKRect.Create((int)Math.Floor((outW - tw) / 2f), (int)Math.Floor((outH - th) / 2f), tw, th);
                break;
            }
        }

        // Legenda
        var caption = o.CaptionEnabled ? o.BuildCaption(index) : "";
        int barH = 0;
        float fontSize = o.FontSize;
        SKTypeface? typeface = null;
        if (o.CaptionEnabled)
        {
            typeface = SKTypeface.FromFamilyName(string.IsNullOrWhiteSpace(o.FontFamily) ? null : o.FontFamily,
                o.FontBold ? SKFontStyle.Bold : SKFontStyle.Normal) ?? SKTypeface.Default;
            // A BarHeight of 0 or less is derived from the font size, never below 40. For example,
            // size 24 gives ceil(45.6) = 46.
            barH = o.BarHeight > 0 ? o.BarHeight : Math.Max(40, (int)Math.Ceiling(o.FontSize * 1.9));
            if (caption.Length > 0 && o.AutoFitFont)
            {
                using var paint = new SKPaint { Typeface = typeface, TextSize = fontSize, IsAntialias = true };
                float availW = outW * 0.94f, availH = barH * 0.86f;
                // Shrinks the font by 8% per step until the caption fits 94% of the width and 86%
                // of the bar height. It stops at 6 even if the caption still does not fit.
                while (fontSize > 6f)
                {
                    paint.TextSize = fontSize;
                    var fm = paint.FontMetrics;
                    if (paint.MeasureText(caption) <= availW && (fm.Descent - fm.Ascent) <= availH) break;
                    fontSize = Math.Max(6f, fontSize * 0.92f);
                }
            }
        }

        int canvasW = outW, canvasH = outH + barH;
        // A top caption pushes the picture down by the bar height. Otherwise the bar starts at
        // outH, below the picture.
        float imgY = o.CaptionEnabled && o.CaptionPosition == CaptionPosition.Top ? barH : 0;
        float barY = o.CaptionEnabled && o.CaptionPosition == CaptionPosition.Top ? 0 : outH;

        var bg = ParseColor(o.BackgroundColor, SKColors.White);
        var barFill = ParseColor(o.BarColor, SKColors.White);
        var textColor = ParseColor(o.TextColor, SKColors.Black);

        using var surf = SKSurface.Create(new SKImageInfo(canvasW, canvasH, SKColorType.Bgra8888, SKAlphaType.Premul))
            ?? throw new InvalidOperationException($"Imagem grande demais ({canvasW} × {canvasH}).");
        var canvas = surf.Canvas;
        // After the white clear, the picture area is painted with the opaque background colour, so
        // transparent pixels in the picture show that colour.
        canvas.Clear(SKColors.White);

        // Área da imagem
        var areaRect = SKRect.Create(0, imgY, outW, outH);
        using (var p = new SKPaint { Color = bg.WithAlpha(255) })
            canvas.DrawRect(areaRect, p);

        canvas.Save();
        // Clipping to the picture area keeps Fill overflow out of the caption bar.
        canvas.ClipRect(areaRect);
        using (var bmp = ToSk(img))
        using (var skimg = SKImage.FromBitmap(bmp))
        using (var paint = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true })
            canvas.DrawImage(skimg, SKRect.Create(dst.Left, dst.Top + imgY, dst.Width, dst.Height), paint);
        canvas.Restore();

        // Faixa + legenda
        if (barH > 0)
        {
            using (var p = new SKPaint { Color = barFill.WithAlpha(255) })
                canvas.DrawRect(SKRect.Create(0, barY, outW, barH), p);
            if (caption.Length > 0)
            {
                using var tp = new SKPaint { Typeface = typeface, TextSize = fontSize, IsAntialias = true, SubpixelText = true, Color = textColor };
                var fm = tp.FontMetrics;
                float tw = tp.MeasureText(caption);
                float cap = fm.Descent - fm.Ascent;
                float x = (outW - tw) / 2f;
                // Centres the text's ascent-to-descent height in the bar. Ascent is negative in
                // Skia, so subtracting it places the baseline below the top of that centred box.
                float gy = barY + (barH - cap) / 2f - fm.Ascent;
                canvas.DrawText(caption, (float)Math.Round(x), (float)Math.Round(gy), tp);
            }
        }

        canvas.Flush();
        Buf outBuf;
        using (var snap = surf.Snapshot())
        {
            // Reads the premultiplied surface back as unpremultiplied BGRA packed at canvasW*4
            // bytes, matching the Buf layout.
            var px = new byte[canvasW * canvasH * 4];
            var handle = GCHandle.Alloc(px, GCHandleType.Pinned);
            try
            {
                snap.ReadPixels(new SKImageInfo(canvasW, canvasH, SKColorType.Bgra8888, SKAlphaType.Unpremul), handle.AddrOfPinnedObject(), canvasW * 4);
            }
            finally { handle.Free(); }
            outBuf = new Buf(px, canvasW, canvasH);
        }
        typeface?.Dispose();

        // Grayscale runs on the finished composite, so the background, bar and caption are
        // converted too.
        if (o.Grayscale) PixelTransforms.ToGrayInPlace(outBuf);

        return new ProcessResult { Image = outBuf, Gray = o.Grayscale, Dpi = o.Dpi };
    }

    // ----------------------------- encode --------------------------------------

    public static byte[] Encode(Buf b, OutputFormat format, int quality, bool gray, int dpi)
    {
        // TIFF output, including gray and DPI handling, is left entirely to TiffCodec.
        if (format == OutputFormat.Tiff) return TiffCodec.Encode(b, gray, dpi);

        SKBitmap bmp;
        if (gray)
        {
            // Gray output uses an 8-bit single-channel bitmap filled from Luminance, which is
            // indexed here as one byte per pixel and W bytes per row.
            bmp = new SKBitmap(new SKImageInfo(b.W, b.H, SKColorType.Gray8, SKAlphaType.Opaque));
            var lum = PixelTransforms.Luminance(b);
            // escreve honrando o rowBytes (alinhamento de 4 bytes), que pode diferir da largura
            int row = bmp.RowBytes;
            // When rows are padded, for example width 101 in a 104-byte row, each 101-byte row is
            // copied to offset y*row.
            if (row == b.W) Marshal.Copy(lum, 0, bmp.GetPixels(), lum.Length);
            else
                for (int y = 0; y < b.H; y++)
                    Marshal.Copy(lum, y * b.W, bmp.GetPixels() + y * row, b.W);
        }
        else
        {
            // cópia para achatar sem destruir o original
            var copy = new Buf((byte[])b.Px.Clone(), b.W, b.H);
            // JPEG has no alpha, so colour output is flattened onto white. PNG goes through the
            // same flattening here.
            FlattenOnWhite(copy);
            bmp = ToSk(copy);
        }

        using (bmp)
        using (var img = SKImage.FromBitmap(bmp))
        {
            if (format == OutputFormat.Png)
            {
                using var d = img.Encode(SKEncodedImageFormat.Png, 100);
                // PNG ignores the quality value. The DPI is stamped afterwards by rewriting the
                // encoded bytes.
                return ImageMeta.SetPngDpi(d.ToArray(), dpi);
            }
            // Quality is clamped to 1..100 before JPEG encoding.
            using var jd = img.Encode(SKEncodedImageFormat.Jpeg, Math.Clamp(quality, 1, 100));
            return ImageMeta.SetJpegDpi(jd.ToArray(), dpi);
        }
    }

    /// <summary>Codifica respeitando limite de kB no JPEG (ajusta a qualidade para baixo).</summary>
    public static byte[] EncodeFinal(ProcessResult r, OutputFormat format, int quality, int maxKb, out int usedQuality)
    {
        // DPI is rounded to whole dots because both header formats store integers.
        int dpi = (int)Math.Round(r.Dpi);
        usedQuality = quality;
        var data = Encode(r.Image, format, quality, r.Gray, dpi);
        // Only JPEG with a positive limit and an oversized first encode goes on to the search.
        // PNG, TIFF, a limit of 0, or a first result within the limit return at once.
        if (format != OutputFormat.Jpeg || maxKb <= 0 || data.Length <= maxKb * 1024L) return data;

        // Busca binária na qualidade: o maior q cujo tamanho ≤ limite (otimizado p/ qualidade). ~6 encodes.
        long limit = maxKb * 1024L;
        // Searches qualities 5 through quality-1 for the highest one that fits. For example,
        // starting at 90, the first attempt is 47, and the search moves up on success and down on
        // failure.
        int lo = 5, hi = quality - 1, bestQ = -1;
        byte[]? best = null;
        byte[]? smallest = null; int smallestQ = 5;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            var d = Encode(r.Image, format, mid, r.Gray, dpi);
            if (d.Length <= limit) { best = d; bestQ = mid; lo = mid + 1; }
            else
            {
                hi = mid - 1;
                // Failed attempts keep the smallest output as a fallback in case no quality fits.
                if (smallest is null || d.Length < smallest.Length) { smallest = d; smallestQ = mid; }
            }
        }
        if (best is not null) { usedQuality = bestQ; return best; }
        usedQuality = smallestQ;
        // If nothing fits, the smallest oversized result is returned with its quality. When the
        // search range was empty, a quality-5 encode is used instead.
        return smallest ?? Encode(r.Image, format, 5, r.Gray, dpi);
    }

    /// <summary>
    /// PDF embedding always uses JPEG with quality raised to at least 85 and no size limit.
    /// </summary>
    public static byte[] EncodeForPdf(ProcessResult r, int quality)
        => Encode(r.Image, OutputFormat.Jpeg, Math.Max(quality, 85), r.Gray, (int)Math.Round(r.Dpi));
}
