using System;
using System.Linq;
using System.Threading.Tasks;

namespace CyneNia.Core
{
    /// <summary>
    /// Transformações destrutivas de pixels sobre um Buf (Bgra32): rotação/espelho,
    /// orientação EXIF + rotação manual, recorte, aparar bordas, escala de cinza e luma.
    /// </summary>
    public static class PixelTransforms
    {
        // Rotação/espelho destrutiva por imagem, sobre um Buf (paralela por linha — ligada à CPU).
        public static Buf Rotate90CW(Buf s)
        {
            // Output swaps dimensions: a 400×300 source becomes a 300×400 buffer, so each
            // destination row holds h pixels.
            int w = s.W, h = s.H; var d = new byte[s.Px.Length];
            // destino (x' = h-1-y, y' = x) é escrito só por y de origem, disjuntos por y
            System.Threading.Tasks.Parallel.For(0, h, y =>
            {
                for (int x = 0; x < w; x++)
                {
                    // Source (x, y) lands at column h-1-y of row x; with h=300, source row 0 fills
                    // the last column of every output row.
                    int si = (y * w + x) * 4, di = (x * h + (h - 1 - y)) * 4;
                    d[di] = s.Px[si]; d[di + 1] = s.Px[si + 1]; d[di + 2] = s.Px[si + 2]; d[di + 3] = s.Px[si + 3];
                }
            });
            return new Buf(d, h, w);
        }
        public static Buf Rotate180(Buf s)
        {
            int n = s.W * s.H; var d = new byte[s.Px.Length];
            // Reversing the pixel index reverses both axes at once, which is a 180° turn; the four
            // bytes of each pixel keep their order.
            for (int i = 0; i < n; i++) { int si = i * 4, di = (n - 1 - i) * 4;
                d[di] = s.Px[si]; d[di + 1] = s.Px[si + 1]; d[di + 2] = s.Px[si + 2]; d[di + 3] = s.Px[si + 3]; }
            return new Buf(d, s.W, s.H);
        }
        public static Buf FlipH(Buf s)
        {
            int w = s.W; var d = new byte[s.Px.Length];
            System.Threading.Tasks.Parallel.For(0, s.H, y =>
            {
                // Each pixel is four bytes, so whole pixels are copied and channel order stays
                // Bgra.
                for (int x = 0; x < w; x++)
                    System.Buffer.BlockCopy(s.Px, (y * w + x) * 4, d, (y * w + (w - 1 - x)) * 4, 4);
            });
            return new Buf(d, s.W, s.H);
        }
        public static Buf FlipV(Buf s)
        {
            var d = new byte[s.Px.Length]; int stride = s.W * 4;
            // Rows are contiguous, so a vertical flip is one block copy per row of W*4 bytes.
            for (int y = 0; y < s.H; y++)
                System.Buffer.BlockCopy(s.Px, y * stride, d, (s.H - 1 - y) * stride, stride);
            return new Buf(d, s.W, s.H);
        }

        // ===== copiar e ajustar rotação =====
        // A cópia nasce já na orientação CERTA: correção do EXIF seguida da rotação manual.
        public static Buf Orient(Buf b, int exif, int userRotation)
        {
            // Values 1 and any unknown value leave the buffer as is; only 2..8 change it.
            switch (exif)
            {
                case 2: b = FlipH(b); break;
                case 3: b = Rotate180(b); break;
                case 4: b = FlipV(b); break;
                // Rotate90CW(Rotate180(...)) is used as a 270° clockwise turn here and below, so
                // only the 90° and 180° primitives exist.
                case 5: b = Rotate90CW(Rotate180(FlipH(b))); break;   // Transpose
                case 6: b = Rotate90CW(b); break;                     // princ. Rotate90
                case 7: b = Rotate90CW(FlipH(b)); break;              // Transverse
                case 8: b = Rotate90CW(Rotate180(b)); break;          // princ. Rotate270
            }
            // rotação MANUAL do app
            int r = ((userRotation % 360) + 360) % 360;
            // The normalised value covers negative input, e.g. -90 becomes 270; angles that are
            // not multiples of 90 fall through with no turn.
            if (r == 90) b = Rotate90CW(b);
            else if (r == 180) b = Rotate180(b);
            else if (r == 270) b = Rotate90CW(Rotate180(b));
            return b;
        }

        // ===== recorte =====
        // Recorte RETANGULAR (cópia da fonte recortada), limitado aos contornos da imagem.
        public static Buf CropRect(Buf s, int x0, int y0, int cw, int ch)
        {
            // Clamping keeps the rectangle inside the image and at least 1×1, so an empty or
            // out-of-range request still copies one pixel instead of throwing.
            x0 = Math.Clamp(x0, 0, s.W - 1); y0 = Math.Clamp(y0, 0, s.H - 1);
            cw = Math.Clamp(cw, 1, s.W - x0); ch = Math.Clamp(ch, 1, s.H - y0);
            var d = new byte[cw * ch * 4];
            for (int y = 0; y < ch; y++)
                System.Buffer.BlockCopy(s.Px, ((y0 + y) * s.W + x0) * 4, d, y * cw * 4, cw * 4);
            return new Buf(d, cw, ch);
        }

        /// <summary>Aplica um recorte: retângulo alinhado aos eixos = CropRect;
        /// qualquer outro quadrilátero = WarpCrop.</summary>
        public static Buf ApplyCrop(Buf s, CropSpec c)
        {
            // Null, invalid or full-image specs return the same buffer instance, not a copy.
            if (c == null || !c.IsValid || c.IsFullImage) return s;
            if (!c.IsAxisRect) return PixelOps.WarpCrop(s, c);
            // Corners are normalised fractions; Min/Max accept corners given in either order.
            // Example: TL.X=0.25, BR.X=0.75 on W=800 gives x0=200, width 400.
            int x0 = (int)Math.Round(Math.Min(c.TL.X, c.BR.X) * s.W);
            int y0 = (int)Math.Round(Math.Min(c.TL.Y, c.BR.Y) * s.H);
            int x1 = (int)Math.Round(Math.Max(c.TL.X, c.BR.X) * s.W);
            int y1 = (int)Math.Round(Math.Max(c.TL.Y, c.BR.Y) * s.H);
            return CropRect(s, x0, y0, x1 - x0, y1 - y0);
        }

        /// <summary>A imagem com TODAS as edições de `s`: a cadeia de crops em ordem e,
        /// opcional, o Enhance (Scaling/Histograma/Filtro).</summary>
        public static Buf ApplyEdits(Buf b, SourceRef s, bool withEnhance = true)
        {
            // Crops apply in list order, each on the result of the previous, so each step's
            // coordinates are relative to the image left by the steps before it.
            foreach (var c in s.Steps) b = ApplyCrop(b, c);
            if (withEnhance && s.Enhance != null)
                b = new Buf(PixelOps.Enhance(b, s.Enhance), b.W, b.H);
            return b;
        }

        /// <summary>
        /// Aparar bordas: remove margem externa clara cujos canais estejam todos acima
        /// do limite dado pela tolerância. Aceita linhas/colunas com pelo menos 0,2% de
        /// "tinta" (ignora ruído JPEG). Sem margem a remover, ou resultado com menos de
        /// 8 px, a imagem volta inalterada.
        /// </summary>
        public static Buf TrimBorders(Buf s, int tolerance)
        {
            int W = s.W, H = s.H, stride = W * 4;
            byte[] px = s.Px;
            // Tolerance is clamped to 1..254, so limit stays within 1..254; tolerance 20 means any
            // channel below 235 counts as ink.
            int limit = 255 - Math.Clamp(tolerance, 1, 254);
            // A 3000 px wide page needs 6 ink pixels in a row to keep it; a 1000 px one needs 2,
            // and anything under 1000 px needs 1.
            int minRow = Math.Max(1, W / 500), minCol = Math.Max(1, H / 500); // ~0,2% da borda
            bool Ink(int x, int y)
            {
                int o = y * stride + x * 4;
                if (px[o + 3] < 16) return false;   // transparente do PNG — nunca "tinta"
                return px[o] < limit || px[o + 1] < limit || px[o + 2] < limit;
            }
            bool RowHas(int y)
            { int c = 0; for (int x = 0; x < W; x++) if (Ink(x, y) && ++c >= minRow) return true; return false; }
            bool ColHas(int x, int y0, int y1)
            { int c = 0; for (int y = y0; y <= y1; y++) if (Ink(x, y) && ++c >= minCol) return true; return false; }
            // A page with no ink row at all returns unchanged.
            int top = 0; while (top < H && !RowHas(top)) top++;
            if (top >= H) return s;
            int bot = H - 1; while (bot > top && !RowHas(bot)) bot--;
            // Columns are tested only between the found top and bottom rows, so ink in the trimmed
            // margins does not hold columns back.
            int left = 0; while (left < W && !ColHas(left, top, bot)) left++;
            int right = W - 1; while (right > left && !ColHas(right, top, bot)) right--;
            // On 2000×3000 the pad is 10 px, never under 2, keeping a margin around the ink.
            int pad = Math.Max(2, Math.Min(W, H) / 200);   // folga em volta da tinta (~0,5%)
            left = Math.Max(0, left - pad); top = Math.Max(0, top - pad);
            right = Math.Min(W - 1, right + pad); bot = Math.Min(H - 1, bot + pad);
            int nw = right - left + 1, nh = bot - top + 1;
            // If the trim would change nothing, the same instance returns rather than a copy.
            if (nw < 8 || nh < 8 || (nw == W && nh == H)) return s;
            return CropRect(s, left, top, nw, nh);
        }

        // Converte Bgra32 para escala de cinza (Y ITU-R BT.601) in-place.
        public static void ToGrayInPlace(Buf b)
        {
            var px = b.Px;
            Parallel.For(0, b.H, y =>
            {
                // Rows are disjoint, so the parallel writes never overlap; alpha is left
                // untouched.
                int i = y * b.W * 4, end = i + b.W * 4;
                for (; i < end; i += 4)
                {
                    // Integer weights summing to 1000 keep the result within 0..255, matching
                    // Luminance below.
                    byte g = (byte)((px[i + 2] * 299 + px[i + 1] * 587 + px[i] * 114) / 1000);
                    px[i] = px[i + 1] = px[i + 2] = g;
                }
            });
        }

        /// <summary>Luma BT.601 da imagem (w×h, 0..255) — base do Otsu.</summary>
        public static byte[] Luminance(Buf b)
        {
            var y8 = new byte[b.W * b.H];
            var px = b.Px;
            Parallel.For(0, b.H, y =>
            {
                int o = y * b.W, i = o * 4;
                for (int x = 0; x < b.W; x++, o++, i += 4)
                    y8[o] = (byte)((px[i + 2] * 299 + px[i + 1] * 587 + px[i] * 114) / 1000);
            });
            return y8;
        }
    }
}
