/*
 * Copies a Buf's pixels, four bytes each, into a new unpremultiplied BGRA Avalonia bitmap.
 */
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CyneNia.Core;

namespace CyneNia.Views;

public static class UiImage
{
    public static WriteableBitmap ToBitmap(Buf b)
    {
        var bmp = new WriteableBitmap(new PixelSize(b.W, b.H), new Vector(96, 96),
            PixelFormat.Bgra8888, AlphaFormat.Unpremul);
        using (var fb = bmp.Lock())
        {
            int rb = b.W * 4;
            // Matching stride means contiguous rows and one copy. Otherwise each row goes to its
            // own stride offset, so a width of 10 copies 40 bytes per row.
            if (fb.RowBytes == rb) System.Runtime.InteropServices.Marshal.Copy(b.Px, 0, fb.Address, b.Px.Length);
            else
                for (int y = 0; y < b.H; y++)
                    System.Runtime.InteropServices.Marshal.Copy(b.Px, y * rb, fb.Address + y * fb.RowBytes, rb);
        }
        return bmp;
    }
}
