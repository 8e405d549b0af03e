using System.Text.RegularExpressions;
using System.Windows.Media;

namespace EVRARO;

/// <summary>Colours as the files keep them: "#RRGGBB".</summary>
public static partial class ColorText
{
    [GeneratedRegex("^#?[0-9A-Fa-f]{6}$")]
    private static partial Regex Hex();

    /// <summary>The colour in upper-case "#RRGGBB", with or without its '#'; anything else gives <paramref name="fallback"/>.</summary>
    public static string Clean(string? value, string fallback)
    {
        var text = value?.Trim() ?? "";
        return Hex().IsMatch(text) ? "#" + text.TrimStart('#').ToUpperInvariant() : fallback;
    }
}

/// <summary>A file colour as WPF paints it.</summary>
public static class HexColor
{
    public static Color ToColor(string? value, string fallback)
    {
        var rgb = Convert.ToInt32(ColorText.Clean(value, fallback).TrimStart('#'), 16);
        return Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }

    public static Brush Brush(string? value, string fallback)
    {
        var brush = new SolidColorBrush(ToColor(value, fallback));
        brush.Freeze();
        return brush;
    }
}

/// <summary>An opacity field: a whole percentage from 0 to 100.</summary>
public static class OpacityField
{
    public static double Clean(double value) => Editing.ProjectRules.CleanCaptionOpacity(value);
}
