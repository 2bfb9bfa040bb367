using System.Windows;
using System.Windows.Media.Imaging;

namespace CyneNia.Core;

/// <summary>
/// Aplica o ajuste do Aprimorar sobre a imagem.
/// </summary>
public static class Enhance
{
    /// <summary>Devolve a imagem realçada (mesmo tamanho) ou a original sem opções.</summary>
    public static BitmapSource Apply(BitmapSource src, EnhanceOptions o)
    {
        // A null options object returns the same instance, without copying.
        if (o == null) return src;
        var b = Warp.ToBgra(src);
        // The original DPI is kept, so the enhanced image has the same physical size.
        return Warp.FromBgra(PixelOps.Enhance(b, o), b.W, b.H, src.DpiX, src.DpiY);
    }
}
