/*
 * Conversions between the hex codes kept in the settings, colour names and WPF brushes.
 */
using System.Reflection;
using System.Windows.Media;

namespace Talrovel.Common.Helpers;

public static class ColorHelper
{
    /// <summary>The colour of a hex code such as "#66cdaa"; null when the text is no colour.</summary>
    public static Color? GetColorFromHex(this string hex)
    {
        try
        {
            return (Color)ColorConverter.ConvertFromString(hex);
        }
        catch (Exception e) when (e is FormatException or NotSupportedException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>The colour of a name such as "Orange"; null when the name is unknown.</summary>
    public static Color? GetColorFromName(this string name)
    {
        return name.GetColorFromHex();
    }

    /// <summary>A brush of the hex code's colour; transparent when the text is no colour.</summary>
    public static SolidColorBrush GetBrushFromHex(this string hex)
    {
        return new SolidColorBrush(hex.GetColorFromHex() ?? Colors.Transparent);
    }

    /// <summary>A brush of the named colour; transparent when the name is unknown.</summary>
    public static SolidColorBrush GetBrushFromName(this string name)
    {
        return name.GetBrushFromHex();
    }

    /// <summary>"#rrggbb" of the brush, or "#aarrggbb" unless ignoreAlpha.</summary>
    public static string GetHexFromBrush(this SolidColorBrush brush, bool ignoreAlpha)
    {
        var c = brush.Color;
        return ignoreAlpha ? $"#{c.R:x2}{c.G:x2}{c.B:x2}" : $"#{c.A:x2}{c.R:x2}{c.G:x2}{c.B:x2}";
    }

    /// <summary>The name of the known colour with the code's RGB, such as "Orange" for "#ffa500"; else null.</summary>
    public static string? GetColorNameFromHex(this string hex)
    {
        var color = hex.GetColorFromHex();
        if (color == null) return null;
        return typeof(Colors).GetProperties(BindingFlags.Public | BindingFlags.Static)
            .FirstOrDefault(p => ((Color)p.GetValue(null)!).IsRgbEqual(color.Value))?.Name;
    }

    /// <summary>True when red, green and blue match; alpha is not compared.</summary>
    public static bool IsRgbEqual(this Color a, Color b)
    {
        return a.R == b.R && a.G == b.G && a.B == b.B;
    }
}
