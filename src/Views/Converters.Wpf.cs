/*
 * Turns bound values into WPF Visibility for XAML bindings: one matches a value's text against a
 * comma-separated parameter list, the other maps a bool, and both use Collapsed rather than Hidden
 * for the false case, so the element takes no layout space.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace CyneNia.Views;

/// <summary>
/// String com valores separados por vírgula → Visibility, comparando ao enum.
/// parameter="JPEG" mostra só JPEG. parameter="!WEBP" mostra tudo menos WebP
/// (o "!" inverte).
/// </summary>
public sealed class EnumToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A missing or non-string parameter becomes an empty set. Matching trims each entry and
        // ignores case, and the leading "!" flips the result through the XOR: value JPEG with
        // parameter "!WEBP" gives hit false, invert true, so Visible.
        string set = parameter as string ?? "";
        bool invert = set.StartsWith("!");
        if (invert) set = set[1..];
        bool hit = value != null && set.Split(',').Any(x => string.Equals(x.Trim(), value.ToString(), StringComparison.OrdinalIgnoreCase));
        return (hit ^ invert) ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}

/// <summary>bool → Visibility. parameter="invert" inverte.</summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null or any non-bool value counts as false before "invert" is applied; ConvertBack
        // ignores the parameter, so an inverted binding does not round-trip.
        bool on = value is bool b && b;
        if (parameter as string == "invert") on = !on;
        return on ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is Visibility v && v == Visibility.Visible;
}
