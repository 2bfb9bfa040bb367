using System.Globalization;

namespace CyneNia.Core;

/// <summary>Um ponto em fração da imagem (0..1 nos dois eixos).</summary>
public readonly struct Pt
{
    public Pt(double x, double y) { X = x; Y = y; }
    public double X { get; }
    public double Y { get; }

    /// <summary>The same point kept inside the image (0..1 on both axes).</summary>
    public static Pt Clamp(Pt p) => new(Math.Clamp(p.X, 0, 1), Math.Clamp(p.Y, 0, 1));
}

/// <summary>
/// Recorte como polígono em frações 0..1 da imagem. Quatro pontos são os cantos
/// (retângulo ou perspectiva); pontos a mais entre os cantos curvam as bordas (corte livre).
/// </summary>
public sealed class CropSpec
{
    /// <summary>The outline, in order around the shape (TL → TR → BR → BL and the points between).</summary>
    public List<Pt> Points { get; set; } = new();
    /// <summary>Indexes into Points of the TL, TR, BR and BL corners.</summary>
    public int[] Corners { get; set; } = { 0, 1, 2, 3 };

    public Pt TL => Points[Corners[0]];
    public Pt TR => Points[Corners[1]];
    public Pt BR => Points[Corners[2]];
    public Pt BL => Points[Corners[3]];

    public bool IsCorner(int i) => Array.IndexOf(Corners, i) >= 0;

    /// <summary>Inserts a point at index i; corners at or after i move with their points.</summary>
    public void InsertPoint(int i, Pt p)
    {
        Points.Insert(i, p);
        for (int k = 0; k < Corners.Length; k++) if (Corners[k] >= i) Corners[k]++;
    }

    /// <summary>Removes a point between corners (corners stay); later corners move back by one.</summary>
    public void RemovePoint(int i)
    {
        if (IsCorner(i) || i < 0 || i >= Points.Count) return;
        Points.RemoveAt(i);
        for (int k = 0; k < Corners.Length; k++) if (Corners[k] > i) Corners[k]--;
    }

    /// <summary>At least four points, four distinct corners among them, and an area.</summary>
    public bool IsValid
    {
        get
        {
            if (Points == null || Points.Count < 4 || Corners == null || Corners.Length != 4) return false;
            foreach (var c in Corners) if (c < 0 || c >= Points.Count) return false;
            if (Corners.Distinct().Count() != 4) return false;
            return Math.Abs(Area()) > 1e-6;
        }
    }

    const double Eps = 1e-4;

    /// <summary>Four points forming a rectangle aligned with the image axes.</summary>
    public bool IsAxisRect =>
        Points.Count == 4 && IsValid &&
        Math.Abs(TL.Y - TR.Y) < Eps && Math.Abs(BL.Y - BR.Y) < Eps &&
        Math.Abs(TL.X - BL.X) < Eps && Math.Abs(TR.X - BR.X) < Eps;

    /// <summary>The rectangle covers the whole image (no crop).</summary>
    public bool IsFullImage =>
        IsAxisRect && Math.Min(TL.X, BR.X) < Eps && Math.Min(TL.Y, BR.Y) < Eps &&
        Math.Max(TL.X, BR.X) > 1 - Eps && Math.Max(TL.Y, BR.Y) > 1 - Eps;

    public static CropSpec Full() => Rect(0, 0, 1, 1);

    public static CropSpec Rect(double x, double y, double w, double h) => new()
    {
        Points = new List<Pt> { new(x, y), new(x + w, y), new(x + w, y + h), new(x, y + h) },
        Corners = new[] { 0, 1, 2, 3 },
    };

    /// <summary>Text that changes with any point or corner (caches, SourceRef.EditKey).</summary>
    public string Key() =>
        string.Join(";", Points.Select(p => p.X.ToString("0.######", CultureInfo.InvariantCulture) + "," +
                                            p.Y.ToString("0.######", CultureInfo.InvariantCulture)))
        + "|" + string.Join(",", Corners);

    public CropSpec Clone() => new() { Points = Points.ToList(), Corners = (int[])Corners.Clone() };

    /// <summary>
    /// Follows a 90° clockwise turn of the image: (x, y) goes to (1 - y, x), and the corner
    /// that was BL becomes the new TL (TL → TR, TR → BR, BR → BL).
    /// </summary>
    public void RotateCW()
    {
        for (int i = 0; i < Points.Count; i++) Points[i] = new Pt(1 - Points[i].Y, Points[i].X);
        Corners = new[] { Corners[3], Corners[0], Corners[1], Corners[2] };
    }

    // Signed area of the outline (shoelace), in image fractions.
    double Area()
    {
        double a = 0;
        for (int i = 0; i < Points.Count; i++)
        {
            var p = Points[i]; var q = Points[(i + 1) % Points.Count];
            a += p.X * q.Y - q.X * p.Y;
        }
        return a / 2;
    }
}
