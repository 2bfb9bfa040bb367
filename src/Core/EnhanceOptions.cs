using System.Globalization;

namespace CyneNia.Core;

/// <summary>
/// Ajustes do "texto nítido" (PixelOps.Enhance). Os padrões fazem de uma digitalização
/// cinza e sem contraste um texto mais escuro sobre papel mais branco.
/// </summary>
public sealed class EnhanceOptions
{
    /// <summary>How much of the effect reaches the image (0 = original, 1 = full effect).</summary>
    public double Intensity { get; set; } = 0.85;
    /// <summary>Evens out the paper (uneven light, shadows, grey paper) toward white (0..1).</summary>
    public double Flatten { get; set; } = 0.8;
    /// <summary>Colour saturation (1 = unchanged, 0 = no colour, 2 = double).</summary>
    public double Saturation { get; set; } = 1.0;
    /// <summary>Added to every channel (-100..100).</summary>
    public int Brightness { get; set; }
    /// <summary>Contrast around the middle grey (-100..100).</summary>
    public int Contrast { get; set; } = 20;
    /// <summary>Unsharp mask amount (0..100).</summary>
    public int Sharpen { get; set; } = 40;
    /// <summary>Midtone gamma: below 1 darkens the strokes, above 1 lightens.</summary>
    public double Gamma { get; set; } = 0.85;
    public bool Grayscale { get; set; }

    public string Key() => string.Join(",",
        Intensity.ToString("0.###", CultureInfo.InvariantCulture),
        Flatten.ToString("0.###", CultureInfo.InvariantCulture),
        Saturation.ToString("0.###", CultureInfo.InvariantCulture),
        Brightness, Contrast, Sharpen,
        Gamma.ToString("0.##", CultureInfo.InvariantCulture),
        Grayscale ? "g" : "c");

    public EnhanceOptions Clone() => (EnhanceOptions)MemberwiseClone();
}
