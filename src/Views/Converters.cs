/*
 * Avalonia binding helpers for views: converters turn a bound value into visibility or a brush,
 * map an enum to a radio button's checked state and back, and invert bools, while Numeric adds
 * digit-only input and arrow-key stepping to any TextBox whose Only property is set true.
 */
namespace CyneNia.Views;

using System;
using System.Globalization;
using Avalonia;
using System.Linq;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;

/// <summary>Mostra o elemento quando "value" corresponde a um dos valores do "parameter" (separados por vírgula).</summary>
public sealed class EnumToVisibleConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A missing or non-string parameter becomes empty. A leading "!" flips the result, so
        // "!Idle,Busy" shows the element for every other value, including null, which never
        // matches.
        string param = parameter as string ?? "";
        bool negate = param.StartsWith("!");
        if (negate) param = param[1..];
        // Each comma-separated name is trimmed and compared case-insensitively with the value's
        // text, so "Busy" matches "idle, BUSY".
        bool match = value != null && param.Split(',').Any(p => string.Equals(p.Trim(), value.ToString(), StringComparison.OrdinalIgnoreCase));
        return negate ^ match;
    }
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => BindingOperations.DoNothing;
}

/// <summary>Converte string hexadecimal ("#RRGGBB") em Brush. Inválido → transparente.</summary>
public sealed class HexToBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null or non-string input becomes "#", which fails to parse and gives Transparent;
        // "ff8800" gets a "#" prefix before parsing.
        string s = (value as string ?? "").Trim();
        if (!s.StartsWith("#")) s = "#" + s;
        return Color.TryParse(s, out var col) ? new SolidColorBrush(col) : Brushes.Transparent;
    }
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => BindingOperations.DoNothing;
}

/// <summary>Anexa propriedades para filtrar entrada e navegar (↑↓) em TextBoxes.</summary>
public sealed class Numeric
{
    public static readonly Avalonia.AttachedProperty<bool> OnlyProperty =
        Avalonia.AvaloniaProperty.RegisterAttached<Numeric, Avalonia.Controls.TextBox, bool>("Only", false, false, BindingMode.OneWay);

    public static bool GetOnly(Avalonia.Controls.TextBox t) => t.GetValue(OnlyProperty);
    public static void SetOnly(Avalonia.Controls.TextBox t, bool v) => t.SetValue(OnlyProperty, v);

    static Numeric()
    {
        OnlyProperty.Changed.AddClassHandler<Avalonia.Controls.TextBox>((tb, e) =>
        {
            if (e.NewValue is not true) return;
            // Tunnel routing runs before the TextBox inserts the text, so marking non-digit input
            // handled drops it, minus signs and separators included.
            tb.AddHandler(Avalonia.Controls.TextBox.TextInputEvent, (_, a) =>
            {
                if (a.Text != null && !a.Text.All(char.IsDigit)) a.Handled = true;
            }, Avalonia.Interactivity.RoutingStrategies.Tunnel);

            tb.AddHandler(Avalonia.Controls.TextBox.KeyDownEvent, (_, a) =>
            {
                if (a.Key != Avalonia.Input.Key.Up && a.Key != Avalonia.Input.Key.Down) return;
                // Empty or unparseable text leaves v at 0, so stepping starts from zero.
                _ = long.TryParse(tb.Text, out var v);
                long step = a.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Shift) ? 10 : 1;
                // Shift steps by 10 and the result is clamped at 0: from "7", Shift+Down gives
                // max(0, -3) = 0 and Up gives 8.
                v = Math.Max(0, v + (a.Key == Avalonia.Input.Key.Up ? step : -step));
                tb.Text = v.ToString();
                // The caret goes to the end of the new text, and the key is marked handled so the
                // TextBox does not also move the caret.
                tb.CaretIndex = tb.Text.Length;
                a.Handled = true;
            }, Avalonia.Interactivity.RoutingStrategies.Tunnel);

            tb.GotFocus += (_, _) => tb.SelectAll();
        });
    }
}

/// <summary>Enum ↔ bool para RadioButtons: marcado quando "value" é o nome em "parameter"; marcar grava esse valor.</summary>
public sealed class EnumToBoolConverter : IValueConverter
{
    /// <summary>
    /// A null value is never checked.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value != null && string.Equals(value.ToString(), parameter as string, StringComparison.OrdinalIgnoreCase);

    /// <summary>Only a check writes back; unchecking leaves the value to the radio that becomes checked.</summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true && parameter is string name && Enum.TryParse(Nullable.GetUnderlyingType(targetType) ?? targetType, name, true, out var e)
            ? e : BindingOperations.DoNothing;
}

/// <summary>bool → !bool, nos dois sentidos.</summary>
public sealed class InvertBoolConverter : IValueConverter
{
    /// <summary>
    /// Anything but true, including null or a non-bool, becomes true in both directions.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;
}
