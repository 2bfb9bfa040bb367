namespace CyneNia.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

/// <summary>
/// Icon control the views use by name (Kind). The glyph art is not part of this source tree: this is a
/// blank placeholder that keeps the icon's size and draws nothing.
/// </summary>
public class Ic : Control
{
    public static readonly StyledProperty<string> KindProperty = AvaloniaProperty.Register<Ic, string>(nameof(Kind), "");
    public static readonly StyledProperty<IBrush?> ForegroundProperty = AvaloniaProperty.Register<Ic, IBrush?>(nameof(Foreground));

    static Ic()
    {
        WidthProperty.OverrideDefaultValue<Ic>(16);
        HeightProperty.OverrideDefaultValue<Ic>(16);
    }

    public string Kind { get => GetValue(KindProperty); set => SetValue(KindProperty, value); }
    public IBrush? Foreground { get => GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }
}
