using System.Collections.Concurrent;
using PDFtoImage;
using SkiaSharp;

namespace CyneNia.Core;

/// <summary>
/// Rasterização de PDFs via PDFium (PDFtoImage). A renderização é single-threaded:
/// serializo com um semáforo e hidrato só as páginas solicitadas (nunca o documento todo
/// numa tacada). Suporte a senha: informe por arquivo.
/// </summary>
public static class PdfRasterizer
{
    private static readonly ConcurrentDictionary<string, string> Passwords = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, byte[]> Cache = new(StringComparer.Ordinal);
    /// <summary>
    /// PDFium is not thread-safe; every call into Conversion is serialised through this gate.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// Full path makes relative and absolute references share one password and cache entry.
    /// </summary>
    private static string Key(string path) => Path.GetFullPath(path);

    public static void SetPassword(string path, string password) => Passwords[Key(path)] = password ?? "";

    /// <summary>True se o erro do PDFium indica necessidade de senha.</summary>
    public static bool IsPasswordError(Exception ex)
    {
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            // Detection is by type name and message text, since no specific exception type is
            // matched.
            if (e.GetType().Name.IndexOf("Password", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (e.Message is not null && e.Message.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        }
        return false;
    }

    /// <summary>
    /// The whole file is kept in memory until Forget; each call wraps it in a fresh stream so
    /// concurrent readers do not share a position.
    /// </summary>
    private static byte[] Bytes(string path) => Cache.GetOrAdd(Key(path), k => File.ReadAllBytes(k));

    /// <summary>
    /// An empty password is treated as none.
    /// </summary>
    private static string? Pwd(string path) => Passwords.TryGetValue(Key(path), out var p) && p.Length > 0 ? p : null;

    public static Task<int> GetPageCountAsync(string path) => Task.Run(() => GetPageCount(path));

    public static int GetPageCount(string path)
    {
        Gate.Wait();
        try
        {
            using var stream = new MemoryStream(Bytes(path));
            return Conversion.GetPageCount(stream, password: Pwd(path));
        }
        finally { Gate.Release(); }
    }

    /// <summary>Renderiza uma página (0-based). dpi controla a resolução; thumbWidth > 0 ⇒ render rápido e pequeno.</summary>
    public static Buf RenderPage(string path, int pageIndex, int dpi, int thumbWidth = 0)
    {
        Gate.Wait();
        SKBitmap? bmp = null;
        try
        {
            using var stream = new MemoryStream(Bytes(path));
            var opts = thumbWidth > 0
                ? new global::PDFtoImage.RenderOptions(72, thumbWidth, null, true, false, true,
                    PdfRotation.Rotate0, PdfAntiAliasing.All, SKColors.White, null, false, false)
                : new global::PDFtoImage.RenderOptions(Math.Clamp(dpi, 36, 600), null, null, true, false, false,
                    PdfRotation.Rotate0, PdfAntiAliasing.All, SKColors.White, null, false, false);
            bmp = Conversion.ToImage(stream, pageIndex, password: Pwd(path), options: opts);
        }
        finally { Gate.Release(); }

        // Conversion runs inside the gate, but pixel copying happens after release so other
        // renders are not blocked.
        using (bmp)
        {
            var buf = ImageEngine.FromSk(bmp);
            // Page transparency is flattened so exports show white, not black.
            ImageEngine.FlattenOnWhite(buf);
            return buf;
        }
    }

    public static void Forget(string path)
    {
        try { Cache.TryRemove(Key(path), out _); } catch { /* ignore */ }
    }
}
