using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace CyneNia.Core
{
    /// <summary>
    /// PDF mínimo e compatível (PDF 1.4): cada página é uma imagem JPEG embutida
    /// em DCT (DeviceRGB/DeviceGray), sem nenhuma dependência. JPEG é o vetor:
    /// a maioria dos leitores nem recomprime.
    /// Streaming: escreve uma página por vez; só o xref fica em memória.
    /// </summary>
    public sealed class PdfWriter : IDisposable
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private readonly FileStream _fs;
        private readonly Dictionary<int, long> _offsets = new();
        private readonly List<int> _pages = new();
        /// <summary>
        /// Objects 1..3 are written last in Close, so page objects start at 4.
        /// </summary>
        private int _next = 4;      // próximo nº de objeto (1..3 fixos: catálogo, páginas, info)
        private readonly string _title;
        private bool _closed;

        public PdfWriter(string path, string title)
        {
            _title = title ?? "";
            // FileMode.Create truncates an existing file at the path.
            _fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024);
            Raw("%PDF-1.4\n");
            // comentário binário: marca o arquivo como contendo bytes não-ASCII
            _fs.Write(new byte[] { 0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A });
        }

        private void Raw(string s) { var b = Encoding.ASCII.GetBytes(s); _fs.Write(b, 0, b.Length); }
        /// <summary>
        /// The xref offset must be recorded before the object header is written, since it points at
        /// the "n 0 obj" line.
        /// </summary>
        private void BeginObj(int n) { _offsets[n] = _fs.Position; Raw($"{n} 0 obj\n"); }

        /// <summary>Adiciona uma página com o JPEG, medida em pontos (1pt=1/72pol) a partir do dpi.</summary>
        public void AddJpegPage(byte[] jpeg, int pixelWidth, int pixelHeight,
                                bool grayscale, double dpi)
        {
            // pt = px/dpi*72: a medida impressa bate com a real
            if (dpi <= 0) dpi = 96;
            double ptW = pixelWidth * 72.0 / dpi, ptH = pixelHeight * 72.0 / dpi;
            // Every page uses three consecutive numbers: image, content stream, page.
            int imgObj = _next++, contObj = _next++, pageObj = _next++;
            BeginObj(imgObj);
            Raw($"<< /Type /XObject /Subtype /Image /Width {pixelWidth} /Height {pixelHeight} " +
                $"/ColorSpace /{(grayscale ? "DeviceGray" : "DeviceRGB")} /BitsPerComponent 8 " +
                $"/Filter /DCTDecode /Length {jpeg.Length} >>\nstream\n");
            _fs.Write(jpeg, 0, jpeg.Length);
            Raw("\nendstream\nendobj\n");
            // The cm matrix scales the unit image square to the page size in points.
            var cs = $"q {N(ptW)} 0 0 {N(ptH)} 0 0 cm /Im0 Do Q";
            BeginObj(contObj);
            // cs is pure ASCII, so its character count equals its byte length.
            Raw($"<< /Length {cs.Length} >>\nstream\n{cs}\nendstream\nendobj\n");
            BeginObj(pageObj);
            Raw($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(ptW)} {N(ptH)}] " +
                $"/Resources << /XObject << /Im0 {imgObj} 0 R >> /ProcSet [/PDF /ImageB /ImageC] >> " +
                $"/Contents {contObj} 0 R >>\nendobj\n");
            _pages.Add(pageObj);
        }

        /// <summary>
        /// Invariant culture keeps a dot as decimal separator; a comma would break the PDF syntax.
        /// </summary>
        private static string N(double v) => v.ToString("0.###", Inv);

        // PDF text string (objeto Info): UTF-16BE com BOM, cada unidade como 4 hex maiúsculos,
        // entre < > — dispensa escapes e preserva caracteres fora do ASCII
        private static string PdfText(string s)
        {
            var h = new StringBuilder("<FEFF");
            // Chars are UTF-16 code units, so characters outside the BMP come out as their two
            // surrogates.
            foreach (char c in s) h.Append(((int)c).ToString("X4"));
            return h.Append('>').ToString();
        }

        public void Close()
        {
            // Close runs once; a second call, including the one from Dispose, does nothing.
            if (_closed) return;
            _closed = true;
            BeginObj(2);
            var kids = new StringBuilder();
            foreach (var k in _pages) kids.Append(k).Append(" 0 R ");
            Raw($"<< /Type /Pages /Kids [{kids}] /Count {_pages.Count} >>\nendobj\n");
            BeginObj(1);
            Raw("<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
            BeginObj(3);
            string now = DateTime.Now.ToString("yyyyMMddHHmmss", Inv);
            Raw($"<< /Title {PdfText(_title)} /Producer {PdfText("EvvoTro ImageStudio")} /CreationDate (D:{now}) >>\nendobj\n");
            long xref = _fs.Position;
            int last = _next;
            // _next is one past the last object number used, which is what the xref count and
            // /Size need.
            Raw($"xref\n0 {last}\n0000000000 65535 f \n");
            for (int i = 1; i < last; i++)
            {
                if (_offsets.TryGetValue(i, out long off)) Raw($"{off:D10} 00000 n \n");
                else Raw("0000000000 65535 f \n");
            }
            Raw($"trailer\n<< /Size {last} /Root 1 0 R /Info 3 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            _fs.Flush(); _fs.Dispose();
        }

        public void Dispose()
        {
            // If Close throws, the stream is still released so the file handle is not held, and the
            // error still reaches the caller.
            try { Close(); } catch { _fs.Dispose(); throw; }
        }
    }
}
