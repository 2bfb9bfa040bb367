using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CyneNia.Core;

/// <summary>
/// Geometria: recorte e detecção de página.
/// </summary>
public static class Warp
{
    internal static Buf ToBgra(BitmapSource src)
    {
        // Bgra32 input is used directly. Anything else is converted, so the buffer is always 4
        // bytes per pixel.
        var bmp = src.Format == PixelFormats.Bgra32 ? src : new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
        int w = bmp.PixelWidth, h = bmp.PixelHeight;
        var px = new byte[w * h * 4];
        bmp.CopyPixels(px, w * 4, 0);
        return new Buf(px, w, h);
    }

    internal static BitmapSource FromBgra(byte[] px, int w, int h, double dpiX, double dpiY)
    {
        // A DPI of 0 or less falls back to 96, because Create needs a positive DPI.
        var bmp = BitmapSource.Create(w, h, dpiX > 0 ? dpiX : 96, dpiY > 0 ? dpiY : 96,
            PixelFormats.Bgra32, null, px, w * 4);
        // The bitmap is frozen so it can be used from the UI thread after being built on a pool
        // thread.
        bmp.Freeze();
        return bmp;
    }

    // ---------------- recorte ----------------

    /// <summary>
    /// Recorte alinhado ao eixo (rect livre): CroppedBitmap direto, sem buffer.
    /// Trapézio: pelo PixelOps.WarpCrop.
    /// </summary>
    public static BitmapSource ApplyCrop(BitmapSource src, CropSpec c)
    {
        if (c == null || !c.IsValid || c.IsFullImage) return src;
        int w0 = src.PixelWidth, h0 = src.PixelHeight;
        if (c.IsAxisRect)
        {
            // Corners are fractions 0..1 and may come in swapped, so Min and Max order them. For
            // example, 0.25 of 2000 gives 500.
            int x = (int)Math.Round(Math.Min(c.TL.X, c.BR.X) * w0);
            int y = (int)Math.Round(Math.Min(c.TL.Y, c.BR.Y) * h0);
            int x2 = (int)Math.Round(Math.Max(c.TL.X, c.BR.X) * w0);
            int y2 = (int)Math.Round(Math.Max(c.TL.Y, c.BR.Y) * h0);
            // The rect is clamped inside the image and kept at least 1x1, because CroppedBitmap
            // throws on an empty or out-of-range rect.
            x = Math.Clamp(x, 0, w0 - 1); y = Math.Clamp(y, 0, h0 - 1);
            int w = Math.Clamp(x2 - x, 1, w0 - x), h = Math.Clamp(y2 - y, 1, h0 - y);
            var cb = new CroppedBitmap(src, new Int32Rect(x, y, w, h));
            cb.Freeze();
            return cb;
        }
        var r = PixelOps.WarpCrop(ToBgra(src), c);
        return FromBgra(r.Px, r.W, r.H, src.DpiX, src.DpiY);
    }

    // ---------------- detecção de página ----------------

    /// <summary>Recorte da página detectada.</summary>
    public static CropSpec DetectPage(BitmapSource src)
    {
        // Reduz a no máximo 900 px e converte para Gray8; o PixelOps aponta os cantos
        double sc = Math.Min(1.0, 900.0 / Math.Max(src.PixelWidth, src.PixelHeight));
        // Images already at 900 px or less skip the scale. For example, 3600x2400 is scaled by
        // 0.25 to 900x600.
        var small = new FormatConvertedBitmap(sc < 1 ? new TransformedBitmap(src, new ScaleTransform(sc, sc)) : src,
                                              PixelFormats.Gray8, null, 0);
        int w = small.PixelWidth, h = small.PixelHeight;
        // Gray8 uses 1 byte per pixel, so the stride equals the width.
        var px = new byte[w * h]; small.CopyPixels(px, w, 0);
        return PixelOps.DetectPage(px, w, h);
    }

    /// <summary>
    /// Peças do chapeado pelas linhas de corte.
    /// Cada peça = (x, y, pw, ph) em fração 0..1 da página.
    /// </summary>
    public static List<(double x, double y, double pw, double ph)> Pieces(
        IEnumerable<double> vCuts, IEnumerable<double> hCuts, bool rightToLeft)
        => PixelOps.Pieces(vCuts, hCuts, rightToLeft);
}
