using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Jaldevio.Retail.App;

// Attached properties for the icons and small state flags --- set with plain
// XAML attributes, so the logic lives here instead.
public static class Ui
{
    /// <summary>
    /// Attached so any element can carry an icon geometry; no default, so unset reads null.
    /// </summary>
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.RegisterAttached("Icon", typeof(Geometry), typeof(Ui));

    /// <summary>
    /// Defaults to false, so elements without the flag read as off.
    /// </summary>
    public static readonly DependencyProperty OnProperty =
        DependencyProperty.RegisterAttached("On", typeof(bool), typeof(Ui), new PropertyMetadata(false));

    public static Geometry? GetIcon(DependencyObject o) => (Geometry?)o.GetValue(IconProperty);
    public static void SetIcon(DependencyObject o, Geometry? value) => o.SetValue(IconProperty, value);

    public static bool GetOn(DependencyObject o) => (bool)o.GetValue(OnProperty);
    public static void SetOn(DependencyObject o, bool value) => o.SetValue(OnProperty, value);
}

// The letter for a user's avatar - the first letter or digit of the name.
public sealed class InitialConverter : IValueConverter
{
    public object Convert(object value, Type t, object parameter, CultureInfo culture)
    {
        // Null or non-string input becomes empty, leading spaces are dropped, and the loop then
        // yields "?".
        var name = (value as string)?.Trim() ?? "";
        foreach (var c in name)
            if (char.IsLetterOrDigit(c)) return char.ToUpper(c, CultureInfo.CurrentCulture).ToString();
        return "?";
    }
    public object ConvertBack(object value, Type t, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

// The avatar colour for a user - derived from the name, so it stays the same
// wherever the user appears. Same name, same colour.
public sealed class AvatarBrushConverter : IValueConverter
{
    // Saturated enough to be visible at avatar size, dark enough that white
    // initials read on them.
    private static readonly Brush[] Palette = new[]
        { "#1A73E8", "#188038", "#C5221F", "#B06000", "#8430CE", "#0B7A8A", "#B80672", "#5F6368", "#0F766E", "#3C4BA3" }
        .Select(h => { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(h)); b.Freeze(); return (Brush)b; })
        .ToArray();

    public object Convert(object value, Type t, object parameter, CultureInfo culture)
    {
        // A simple multiply-add hash - stable across machines and runs, which the
        // framework's own string hash is not.
        var name = value as string ?? "";
        unchecked
        {
            // Upper-casing each char makes "ann" and "ANN" get the same colour; unchecked lets the
            // product wrap.
            int h = 17;
            foreach (var c in name) h = h * 31 + char.ToUpperInvariant(c);
            // Masking the sign bit keeps the index non-negative even after overflow, so it is
            // always 0 to 9.
            return Palette[(h & int.MaxValue) % Palette.Length];
        }
    }
    public object ConvertBack(object value, Type t, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
