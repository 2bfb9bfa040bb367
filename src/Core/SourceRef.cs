using System;
using System.Collections.Generic;
using System.Linq;

namespace CyneNia.Core
{
    /// <summary>
    /// A cara que uma coleção exibe: fonte original (caminho+frame) + cadeia ordenada de
    /// recortes + rotação manual + Enhance. Compartilhado entre as abas.
    /// </summary>
    public sealed class SourceRef
    {
        public required string Path { get; init; }
        public SourceKind Kind { get; init; }
        public int Index { get; init; }      // frame (PDF: página 0-based; TIF: página)
        /// <summary>
        /// Order matters: each step applies to the output of the previous one.
        /// </summary>
        public List<CropSpec> Steps { get; set; } = new();   // cadeia ORDENADA (original→…)
        public int Rotation { get; set; }    // 0/90/180/270
        public EnhanceOptions? Enhance { get; set; }   // edições da 1ª aba (scaling+hist+filtro)

        /// <summary>Tem edições (recortes na cadeia ou Enhance)?</summary>
        public bool HasEdits => Steps.Count > 0 || Enhance != null;

        /// <summary>Chave de (re)processamento das edições: a cadeia de recortes e o Enhance
        /// ("-" quando não há). Qualquer ajuste move a chave.</summary>
        public string EditKey() => $"{string.Join("/", Steps.Select(s => s.Key()))}|{Enhance?.Key() ?? "-"}";

        public SourceRef Clone() => new()
        {
            Path = Path, Kind = Kind, Index = Index, Rotation = Rotation,
            Steps = Steps.Select(s => s.Clone()).ToList(),
            Enhance = Enhance?.Clone()
        };

        /// <summary>Rotação manual de 90°: atualiza Rotation e gira junto cada recorte da
        /// cadeia (horário = 1 passo, anti-horário = 3 passos horários).</summary>
        public void Rotate(bool clockwise)
        {
            // Counter-clockwise adds 270, so 0 becomes 270 and the result stays within 0..359.
            Rotation = ((Rotation + (clockwise ? 90 : 270)) % 360 + 360) % 360;
            int times = clockwise ? 1 : 3;
            // Crop steps turn with the image so they keep framing the same content after rotation.
            foreach (var s in Steps)
                for (int k = 0; k < times; k++) s.RotateCW();
        }
    }

    /// <summary>Resultado de salvar uma imagem do lote (por item, individual).</summary>
    public sealed class BatchItemResult
    {
        public string? OutputPath { get; set; }
        public string Name => System.IO.Path.GetFileName(OutputPath ?? "");
        public long Size { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int QualityUsed { get; set; }
        public string? Error { get; set; }
        public string? SourceName { get; set; }
        /// <summary>
        /// A result counts as success exactly when Error is null.
        /// </summary>
        public bool Ok => Error == null;
    }

    public sealed class BatchSummary
    {
        public string Folder { get; set; } = "";
        public string? ZipPath { get; set; }
        public string? PdfPath { get; set; }
        public List<BatchItemResult> Items { get; } = new();
        public TimeSpan Elapsed { get; set; }
        public bool Canceled { get; set; }
        public int Errors => Items.Count(i => !i.Ok);
        /// <summary>
        /// Failed items are left out of the byte total.
        /// </summary>
        public long TotalBytes => Items.Where(i => i.Ok).Sum(i => i.Size);
    }

    public readonly struct BatchProgress
    {
        public BatchProgress(int done, int total, string message)
        { Done = done; Total = total; Message = message; }
        public int Done { get; }
        public int Total { get; }
        public string Message { get; }
    }

    /// <summary>Uma célula da colagem: imagem, zoom e deslocamento dentro do slot.</summary>
    public sealed class CollageCell
    {
        public int Image { get; set; }         // -1 = vazia
        public double Zoom { get; set; } = 1;
        public double OffX { get; set; }      // deslocamento normalizado
        public double OffY { get; set; }
        public void Reset() { Zoom = 1; OffX = 0; OffY = 0; }
    }
    public sealed class CollageRow
    {
        public double Height { get; set; }
        public List<double> Widths { get; } = new();      // peso de largura de cada coluna
        public List<CollageCell> Cells { get; } = new(); // uma por coluna
    }

    /// <summary>Retângulo (posição e tamanho) com teste de contenção.</summary>
    public readonly struct RectD
    {
        public RectD(double x, double y, double w, double h) { X = x; Y = y; W = w; H = h; }
        public double X { get; } public double Y { get; } public double W { get; } public double H { get; }
        public double Right => X + W; public double Bottom => Y + H;
        public bool Contains(double px, double py) => px >= X && px <= Right && py >= Y && py <= Bottom;
    }

    /// <summary>
    /// Ordenação "natural": trechos numéricos comparados por valor, não por
    /// caractere — IMAGEM2 < IMAGEM10 (inclusive no PDF).
    /// Sem diferença de maiúsc./acento (cultura pt-BR).
    /// </summary>
    public static class NaturalComparer
    {
        private static readonly System.Text.RegularExpressions.Regex Parts =
            new(@"\d+|\D+", System.Text.RegularExpressions.RegexOptions.Compiled);

        public static int Compare(string? a, string? b)
        {
            a ??= ""; b ??= "";
            var partsA = Parts.Matches(a);
            var partsB = Parts.Matches(b);
            int n = Math.Min(partsA.Count, partsB.Count);
            for (int i = 0; i < n; i++)
            {
                var sa = partsA[i].Value; var sb = partsB[i].Value;
                int c;
                if (char.IsDigit(sa[0]) && char.IsDigit(sb[0]))
                {
                    // Leading zeros are ignored for value: "007" and "7" compare equal here, and a
                    // longer digit string means a larger number, with no integer overflow.
                    var na = sa.TrimStart('0'); var nb = sb.TrimStart('0');
                    c = na.Length != nb.Length ? na.Length.CompareTo(nb.Length)
                                               : string.CompareOrdinal(na, nb);
                    // With equal values, the shorter form sorts first, so "7" comes before "007".
                    if (c == 0) c = sa.Length.CompareTo(sb.Length);
                }
                else
                {
                    c = string.Compare(sa, sb, System.Globalization.CultureInfo.GetCultureInfo("pt-BR"),
                        System.Globalization.CompareOptions.IgnoreCase |
                        System.Globalization.CompareOptions.IgnoreNonSpace);
                }
                if (c != 0) return c;
            }
            // When all shared parts are equal, the name with fewer parts comes first.
            return partsA.Count.CompareTo(partsB.Count);
        }
    }
}
