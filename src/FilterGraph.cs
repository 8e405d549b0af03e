using System.Globalization;
using System.Text;

namespace EVRARO.Editing;

/// <summary>An ffmpeg filter graph being built: chains of filters between labelled pads.</summary>
public sealed class FilterGraph
{
    private readonly StringBuilder _text = new();
    private readonly Dictionary<string, int> _counts = new(StringComparer.Ordinal);

    /// <summary>A label no other pad of this graph has: the prefix and a running number.</summary>
    public string Label(string prefix)
    {
        var n = _counts.GetValueOrDefault(prefix);
        _counts[prefix] = n + 1;
        return prefix + n.ToString(CultureInfo.InvariantCulture);
    }

    public string Chain(string input, string filter, string output) => Chain([input], filter, output);

    /// <summary>Adds <paramref name="filter"/> from the given pads to <paramref name="output"/>, which it returns.</summary>
    public string Chain(IEnumerable<string> inputs, string filter, string output)
    {
        if (_text.Length > 0) _text.Append(";\n");
        foreach (var input in inputs) _text.Append('[').Append(input).Append(']');
        _text.Append(filter).Append('[').Append(output).Append(']');
        return output;
    }

    /// <summary>A chain with no input: a source filter such as color or anullsrc.</summary>
    public string Source(string filter, string output) => Chain([], filter, output);

    public override string ToString() => _text.ToString();

    /// <summary>Invariant, never an exponent; what is not a number becomes 0.</summary>
    public static string Number(double value)
        => double.IsFinite(value) ? ((decimal)Math.Clamp(value, -7.9e27, 7.9e27)).ToString("0.##########", CultureInfo.InvariantCulture) : "0";

    public static string Number(decimal value) => value.ToString("0.##########", CultureInfo.InvariantCulture);

    /// <summary>An expression as one option value: quoted against the graph's separators, its colons escaped against the option's, a quote against both.</summary>
    public static string Expr(string expression) => "'" + expression.Replace("\\", "\\\\").Replace(":", "\\:").Replace("'", "\\'\\''") + "'";
}
