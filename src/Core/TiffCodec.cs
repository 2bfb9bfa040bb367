/*
 * Reads and writes TIFF images in memory through LibTiff.NET. Open wraps the byte array in a
 * read-only MemoryStream and is shared by CountFrames and Decode; each of them opens its own
 * handle and disposes it before returning. Decode selects a page with SetDirectory and turns the
 * library's packed RGBA raster into a BGRA Buf. Encode writes one page scanline by scanline into a
 * MemoryStream and returns its bytes after the handle is disposed.
 */
using BitMiracle.LibTiff.Classic;

namespace CyneNia.Core;

/// <summary>TIFF (multipágina) via LibTiff.NET: contar páginas, ler uma página, gravar RGB ou cinza 8 bits.</summary>
public static class TiffCodec
{
    /// <summary>Header check only: "II*\0" / "MM\0*" (classic) or "II+\0" / "MM\0+" (BigTIFF).</summary>
    public static bool IsTiff(byte[] data) =>
        data.Length >= 4 &&
        ((data[0] == 'I' && data[1] == 'I' && (data[2] == 42 || data[2] == 43) && data[3] == 0) ||
         (data[0] == 'M' && data[1] == 'M' && data[2] == 0 && (data[3] == 42 || data[3] == 43)));

    /// <summary>
    /// A null from ClientOpen is turned into InvalidDataException, so callers get one exception
    /// type for an unreadable file.
    /// </summary>
    private static Tiff Open(byte[] data)
        => Tiff.ClientOpen("tiff", "r", new MemoryStream(data, false), new TiffStream())
           ?? throw new InvalidDataException("Arquivo TIFF inválido.");

    /// <summary>Number of pages (directories); at least 1 for a readable file.</summary>
    public static int CountFrames(byte[] data)
    {
        using var tif = Open(data);
        // The count is floored at 1, so a file whose directory count comes back as 0 still reports
        // one page.
        return Math.Max(1, (int)tif.NumberOfDirectories());
    }

    /// <summary>One page (0-based) as BGRA unpremultiplied, top row first (the file's orientation tag applied).</summary>
    public static Buf Decode(byte[] data, int frame)
    {
        using var tif = Open(data);
        // The first directory is current right after opening, so SetDirectory is only called for
        // later pages. The message is 1-based: frame 2 reports page 3.
        if (frame > 0 && !tif.SetDirectory((short)frame))
            throw new InvalidDataException($"Página {frame + 1} não encontrada no TIFF.");
        // Width and height are read from the current directory, which is why the page must be
        // selected first.
        int w = tif.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
        int h = tif.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
        // One packed int per pixel; the TOPLEFT orientation asked for below puts the top row
        // first, so no flip follows.
        var raster = new int[w * h];
        if (!tif.ReadRGBAImageOriented(w, h, raster, Orientation.TOPLEFT))
            throw new InvalidDataException("Não foi possível ler a página do TIFF.");

        // Four output bytes per raster entry: o advances by 4 each time i advances by 1.
        var px = new byte[w * h * 4];
        for (int i = 0, o = 0; i < raster.Length; i++, o += 4)
        {
            int v = raster[i];
            int r = Tiff.GetR(v), g = Tiff.GetG(v), b = Tiff.GetB(v), a = Tiff.GetA(v);
            // The RGBA interface gives premultiplied colour; Buf is unpremultiplied.
            if (a > 0 && a < 255)
            {
                // Only partly transparent pixels are divided: opaque ones need nothing and a = 0
                // would divide by zero. Example: premultiplied red 100 at alpha 128 gives
                // 100*255/128 = 199 in integer division; Min keeps rounded results within 255.
                r = Math.Min(255, r * 255 / a); g = Math.Min(255, g * 255 / a); b = Math.Min(255, b * 255 / a);
            }
            px[o] = (byte)b; px[o + 1] = (byte)g; px[o + 2] = (byte)r; px[o + 3] = (byte)a;
        }
        return new Buf(px, w, h);
    }

    /// <summary>Single-page TIFF (LZW): 8-bit gray or RGB (alpha flattened on white), with the dpi as resolution.</summary>
    public static byte[] Encode(Buf b, bool gray, int dpi)
    {
        // Read after the using block ends; MemoryStream.ToArray still works on a closed stream.
        var ms = new MemoryStream();
        using (var tif = Tiff.ClientOpen("out", "w", ms, new TiffStream())
                         ?? throw new InvalidOperationException("Não foi possível criar o TIFF."))
        {
            // No alpha channel is written; RGB pixels are flattened onto white below.
            int spp = gray ? 1 : 3;
            tif.SetField(TiffTag.IMAGEWIDTH, b.W);
            tif.SetField(TiffTag.IMAGELENGTH, b.H);
            tif.SetField(TiffTag.SAMPLESPERPIXEL, spp);
            tif.SetField(TiffTag.BITSPERSAMPLE, 8);
            tif.SetField(TiffTag.PHOTOMETRIC, gray ? Photometric.MINISBLACK : Photometric.RGB);
            tif.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
            tif.SetField(TiffTag.ORIENTATION, Orientation.TOPLEFT);
            tif.SetField(TiffTag.COMPRESSION, Compression.LZW);
            // The strip size depends on the width and sample layout, so it is set after those
            // fields.
            tif.SetField(TiffTag.ROWSPERSTRIP, tif.DefaultStripSize(0));
            // A dpi of zero or below becomes 1, so the resolution is never zero.
            tif.SetField(TiffTag.XRESOLUTION, (double)Math.Max(1, dpi));
            tif.SetField(TiffTag.YRESOLUTION, (double)Math.Max(1, dpi));
            tif.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);

            // The copy below reads this as W bytes per row, starting at y*W.
            var lum = gray ? PixelTransforms.Luminance(b) : null;
            // One row buffer of W*spp bytes, refilled for every scanline.
            var row = new byte[b.W * spp];
            for (int y = 0; y < b.H; y++)
            {
                if (lum != null) Buffer.BlockCopy(lum, y * b.W, row, 0, b.W);
                else
                    for (int x = 0, i = y * b.W * 4, o = 0; x < b.W; x++, i += 4, o += 3)
                    {
                        // Blends onto white: out = (c*a + 255*(255-a))/255. Example: red 200 at
                        // alpha 128 gives (25600 + 32385)/255 = 227.
                        int a = b.Px[i + 3], inv = 255 - a;
                        // The source is BGRA, so byte i+2 (red) goes to slot 0 of the RGB row.
                        row[o] = (byte)((b.Px[i + 2] * a + 255 * inv) / 255);
                        row[o + 1] = (byte)((b.Px[i + 1] * a + 255 * inv) / 255);
                        row[o + 2] = (byte)((b.Px[i] * a + 255 * inv) / 255);
                    }
                // A failed write throws; the using block still disposes the handle.
                if (!tif.WriteScanline(row, y))
                    throw new InvalidOperationException("Falha ao gravar o TIFF.");
            }
        }
        return ms.ToArray();
    }
}
