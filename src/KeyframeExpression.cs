using System.Collections.Immutable;

namespace EVRARO.Editing;

/// <summary>Keyframed values as ffmpeg expressions of a frame position, equal to <see cref="AnimatedValue.Evaluate"/> at each frame.</summary>
public static class KeyframeExpression
{
    /// <summary>
    /// Whether <paramref name="value"/> changes over the frames [<paramref name="from"/>, <paramref name="to"/>),
    /// its value there when it does not, and the keys that decide it there.
    /// </summary>
    public static (bool Animated, double Constant, ImmutableArray<Keyframe> Keys) Over(AnimatedValue value, long from, long to)
    {
        if (!value.IsAnimated) return (false, value.Value, []);
        var keys = Relevant(value.Keys, from, to);
        var first = value.Evaluate(from);
        // A curve can come back to the value it started at, so every frame of the window is read.
        for (var frame = from + 1; frame < to; frame++)
            if (value.Evaluate(frame) != first) return (true, first, keys);
        return (false, first, keys);
    }

    /// <summary>The keys that shape [<paramref name="from"/>, <paramref name="to"/>): the last at or before it, those inside, and the first at or after its end.</summary>
    public static ImmutableArray<Keyframe> Relevant(ImmutableArray<Keyframe> keys, long from, long to)
    {
        if (keys.IsDefaultOrEmpty) return [];
        int first = 0, last = keys.Length - 1;
        while (first + 1 < keys.Length && keys[first + 1].At <= from) first++;
        while (last - 1 >= 0 && keys[last - 1].At >= to) last--;
        return last < first ? [keys[first]] : keys[first..(last + 1)];
    }

    /// <summary>The value at frame <paramref name="frame"/> (an expression): clamped outside the keys, each segment by its first key's ease.</summary>
    public static string Build(ImmutableArray<Keyframe> keys, string frame)
    {
        if (keys.IsDefaultOrEmpty) return "0";
        var f = "(" + frame + ")";
        var expression = N(keys[^1].Value);
        for (var i = keys.Length - 2; i >= 0; i--)
        {
            var (a, b) = (keys[i], keys[i + 1]);
            if (b.At <= a.At) continue;
            var t = $"({f}-{a.At})/{b.At - a.At}";
            var delta = N(b.Value - a.Value);
            var segment = a.Ease switch
            {
                Ease.Smooth => $"{N(a.Value)}+{delta}*{t}*{t}*(3-2*{t})",
                Ease.Hold => N(a.Value),
                _ => $"{N(a.Value)}+{delta}*{t}",
            };
            expression = $"if(lt({f},{b.At}),{segment},{expression})";
        }
        return $"if(lte({f},{keys[0].At}),{N(keys[0].Value)},{expression})";
    }

    /// <summary>The frame at stream time <paramref name="seconds"/>, counted from <paramref name="offset"/>; a millionth of a frame keeps whole frames from reading as the one before.</summary>
    public static string FromTime(string seconds, FrameRate rate, long offset)
        => $"({seconds})*{rate.Num}/{rate.Den}+{FilterGraph.Number(offset + 0.000001)}";

    /// <summary>The frame a running count stands at, for a count that starts at <paramref name="first"/>.</summary>
    public static string FromCount(string count, long offset, int first) => $"{count}+{offset - first}";

    private static string N(double value) => "(" + FilterGraph.Number(value) + ")";
}
