namespace CyneNia.Core;

/// <summary>An image in memory: BGRA pixels, not premultiplied, rows packed (stride = W * 4).</summary>
public readonly struct Buf
{
    public readonly byte[] Px;
    public readonly int W;
    public readonly int H;

    public Buf(byte[] px, int w, int h) { Px = px; W = w; H = h; }
}

public enum SourceKind { Image, PdfPage }

public enum OutputFormat { Jpeg, Png, Tiff }

public enum FitMode { Fit, Fill, Stretch, CompressOnly, MaxSide }

public enum CaptionPosition { Top, Bottom }

public enum CollageLayout { Vertical, Horizontal, Grid }

public enum AppTheme { Dark, Light }
