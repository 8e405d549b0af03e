using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EVRARO.Editing;

/// One key of an animation. Unknown members round-trip via `Extra`.
public sealed record Keyframe
{
    public long At { get; init; }
    public double Value { get; init; }

    /// How the curve goes from this key to the NEXT one (the last key's ease is never used).
    /// Smooth is the classic in-and-out: `eased = value₀ + (value₁ − value₀) · s · s · (3 − 2s)`
    /// for s = (at − at₀)/(at₁ − at₀). Hold keeps the value until the next key.
    public Ease Ease { get; init; }

    /// Unknown sibling members inside a keyframe object.
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
}

/// A value that may be animated. Static = Value, no Keys; animated = interpolated through
/// Keys using each key's ease, clamped to the first/last value outside the key range.
public sealed record AnimatedValue
{
    public AnimatedValue() { }
    public AnimatedValue(double value) { Value = value; }

    /// The static value (used when Keys is empty).
    public double Value { get; init; }

    public ImmutableArray<Keyframe> Keys { get; init; } = ImmutableArray<Keyframe>.Empty;

    [JsonIgnore]
    public bool IsAnimated => !Keys.IsDefaultOrEmpty;

    /// Unknown sibling members round-trip unchanged through `Extra`.
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }

    /// Value at time `at`.
    public double Evaluate(double at)
    {
        if (Keys.IsDefaultOrEmpty) return Value;
        // This clamps everything before the first key. With a single key, this line returns that
        // key's value for any `at` up to its time, and the last line returns it for any later `at`.
        if (at <= Keys[0].At) return Keys[0].Value;
        for (int i = 0; i < Keys.Length - 1; i++)
        {
            var a = Keys[i];
            var b = Keys[i + 1];
            // Keys are taken to be in ascending At order. A segment is skipped while `at` has
            // reached its end key, so `at` exactly on a key's time yields that key's value from
            // the next segment.
            if (at >= b.At) continue;
            double span = (b.At - a.At);
            // Two keys at the same At give a zero span. Returning the later key's value here
            // avoids dividing by zero.
            if (span <= 0) return b.Value;
            // t lies in [0, 1). For example, with keys at 100 and 200, at = 150 gives t = 0.5.
            double t = (at - a.At) / span;
            // The ease of the segment's first key decides the curve. Smooth at t = 0.25 gives a
            // factor of 0.0625 · 2.5 = 0.15625. At t = 0.5 it gives 0.5, the same as Linear.
            return a.Ease switch
            {
                Ease.Smooth => a.Value + (b.Value - a.Value) * t * t * (3 - 2 * t),
                Ease.Hold => a.Value,
                _ => a.Value + (b.Value - a.Value) * t, // Linear
            };
        }
        // Reached only when `at` is at or past the last key's time, so the value is clamped to the
        // last key.
        return Keys[^1].Value;
    }
}

/// One effect instance: `Id` is the effect type, `Values` the animatable parameters
/// (parameter name → animated value, kept in an ordinally sorted map), `Extra` the leftovers.
public sealed record EffectEntry
{
    public string Id { get; init; } = "";
    public ImmutableSortedDictionary<string, AnimatedValue> Values { get; init; }
        = ImmutableSortedDictionary<string, AnimatedValue>.Empty.WithComparers(StringComparer.Ordinal);

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }

    /// Value equality of id and parameters (record equality compares the maps by reference).
    public bool SameAs(EffectEntry other)
        => Id == other.Id
           && Values.Count == other.Values.Count
           && Values.All(p => other.Values.TryGetValue(p.Key, out var v) && Same(p.Value, v));

    /// <summary>
    /// Compares At, Value and Ease per key, in order. Extra members on keys and values do not
    /// count.
    /// </summary>
    private static bool Same(AnimatedValue a, AnimatedValue b)
        => a.Value.Equals(b.Value) && a.Keys.Length == b.Keys.Length
           && a.Keys.Zip(b.Keys).All(k => k.First.At == k.Second.At && k.First.Value.Equals(k.Second.Value) && k.First.Ease == k.Second.Ease);
}

/// Clip transform. Defaults are the identity: position and rotation 0, zoom and opacity 1.
public sealed record Transform
{
    /// <summary>
    /// A single shared instance. Being immutable, it can be reused safely.
    /// </summary>
    public static Transform Identity { get; } = new();

    public AnimatedValue PositionX { get; init; } = new(0.0);
    public AnimatedValue PositionY { get; init; } = new(0.0);
    public AnimatedValue Zoom { get; init; } = new(1.0);
    public AnimatedValue Rotation { get; init; } = new(0.0);
    public AnimatedValue Opacity { get; init; } = new(1.0);

    /// Unknown sibling members ride `Extra` unchanged.
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }

    /// <summary>
    /// Any value not listed, including an undefined enum value, maps to Opacity. With and DefaultOf
    /// treat such values the same way.
    /// </summary>
    public AnimatedValue Get(TransformProperty property) => property switch
    {
        TransformProperty.PositionX => PositionX,
        TransformProperty.PositionY => PositionY,
        TransformProperty.Zoom => Zoom,
        TransformProperty.Rotation => Rotation,
        _ => Opacity,
    };

    /// <summary>
    /// Must agree with the initializers above, or IsIdentity is false for a new Transform.
    /// </summary>
    public static double DefaultOf(TransformProperty property) =>
        property is TransformProperty.Zoom or TransformProperty.Opacity ? 1.0 : 0.0;

    public Transform With(TransformProperty property, AnimatedValue value) => property switch
    {
        TransformProperty.PositionX => this with { PositionX = value },
        TransformProperty.PositionY => this with { PositionY = value },
        TransformProperty.Zoom => this with { Zoom = value },
        TransformProperty.Rotation => this with { Rotation = value },
        _ => this with { Opacity = value },
    };

    /// True when every property is static and equal to its default
    /// (position/rotation 0, zoom/opacity 1, no keys).
    [JsonIgnore]
    public bool IsIdentity
        => Enum.GetValues<TransformProperty>().All(p => Get(p) is { IsAnimated: false } v && v.Value == DefaultOf(p));
}
