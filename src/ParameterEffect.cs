using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;

namespace EVRARO.Editing;

/// <summary>
/// Parts shared by effects that keep named numbers over time. Writing each effect from zero
/// would also mean copying the code that checks and cleans its numbers.
/// </summary>
public abstract class ParameterEffect : Effect
{
    // ---- reading and writing values ------------------------------------------------------

    /// <summary>The entry on a clip, or null if the effect is not there.</summary>
    public EffectEntry? EntryOf(Clip clip) =>
        clip is MediaClip media ? media.Effects.FirstOrDefault(e => e.Id == Id) : null;

    /// <summary>A row's value on an entry, or the row's own start value if the entry lacks it.</summary>
    public static AnimatedValue ValueOf(EffectEntry entry, EffectRowDef row) =>
        entry.Values.TryGetValue(row.Key, out var value) && value is not null ? value : new AnimatedValue(row.Default);

    /// <summary>The row described by <paramref name="key"/>, or null.</summary>
    public EffectRowDef? Row(string key) => Rows.FirstOrDefault(r => r.Key == key);

    /// <summary>
    /// Null when the value is NaN or infinite, so callers pick their own fallback; a finite value
    /// is held to [Min, Max].
    /// </summary>
    public static double? Clamp(EffectRowDef row, double value) =>
        double.IsFinite(value) ? Math.Clamp(value, row.Min, row.Max) : null;

    /// <summary>A new, empty entry of this effect — the clip model does not invent one.</summary>
    public EffectEntry NewEntry() => new() { Id = Id };

    // ---- keeping and shifting the numbers ------------------------------------------------

    public override void Check(MediaClip clip, Action<string> problem)
    {
        // A default (uninitialised) effects array is treated as having no entries, so checking
        // never throws on it.
        var entries = clip.Effects.IsDefault ? [] : clip.Effects.Where(e => e?.Id == Id).ToList();
        if (entries.Count == 0)
            return;
        // Each problem is reported without stopping, so one pass lists every fault on the clip.
        if (!AppliesTo(clip))
            problem($"{Name} 은(는) 이 클립에 걸 수 없습니다 · {clip.Id}");
        if (entries.Count > 1)
            problem($"{Name} 이(가) 두 번 걸렸습니다 · {clip.Id}");
        // Only the first entry is checked; later duplicates are already reported as a problem
        // above.
        foreach (var (key, value) in entries[0].Values)
        {
            var row = Row(key);
            // Keys this effect does not define are skipped rather than reported.
            if (row is null)
                continue;
            if (value is null || !double.IsFinite(value.Value))
            {
                problem($"{Name} {row.Label} 값이 잘못됐습니다 · {clip.Id}");
                continue;
            }
            if (value.Keys.IsDefault)
            {
                problem($"{Name} {row.Label} 키 목록이 없습니다 · {clip.Id}");
                continue;
            }
            for (var i = 0; i < value.Keys.Length; i++)
            {
                var keyframe = value.Keys[i];
                if (keyframe is null || !double.IsFinite(keyframe.Value))
                {
                    problem($"{Name} {row.Label} 키 값이 잘못됐습니다 · {clip.Id}");
                    // One bad key is reported once per row; the loop stops instead of repeating
                    // the message for every later key.
                    break;
                }
                // Times must rise strictly: keys at 5 and 5, or at 5 then 3, are both reported
                // here.
                if (i > 0 && value.Keys[i - 1]?.At >= keyframe.At)
                {
                    problem($"{Name} {row.Label} 키 시각이 겹치거나 차례가 아닙니다 · {clip.Id}");
                    break;
                }
            }
        }
    }

    public override MediaClip Clean(MediaClip clip)
    {
        // Nothing of this effect on the clip: the same instance is returned, so callers can
        // compare by reference.
        if (clip.Effects.IsDefaultOrEmpty || !clip.Effects.Any(e => e?.Id == Id))
            return clip;
        var kept = new List<EffectEntry>();
        var seen = false;
        var changed = false;
        foreach (var entry in clip.Effects)
        {
            if (entry?.Id != Id)
            {
                if (entry is not null)
                    kept.Add(entry);
                else
                    changed = true;            // A bad list entry is dropped, not repaired.
                continue;
            }
            // Only the first entry survives; duplicates, and every entry on a clip it cannot apply
            // to, are dropped.
            if (seen || !AppliesTo(clip))
            {
                changed = true;
                continue;
            }
            seen = true;
            var cleaned = CleanEntry(entry);
            // CleanEntry returns the same entry when nothing changed, so "changed" stays false and
            // the clip is not copied.
            changed |= !ReferenceEquals(cleaned, entry);
            kept.Add(cleaned);
        }
        // The new array is wrapped without copying; this is sound only because "kept" is not
        // touched afterwards.
        return changed ? clip with { Effects = ImmutableCollectionsMarshal.AsImmutableArray(kept.ToArray()) } : clip;
    }

    /// <summary>Clamps values into range, makes keys clean, and drops what must not be on this row.</summary>
    private EffectEntry CleanEntry(EffectEntry entry)
    {
        var values = entry.Values;
        foreach (var (key, value) in entry.Values)
        {
            var row = Row(key);
            if (row is null)
                continue;                       // Later-version data is kept, never thrown away.
            // A non-finite value falls back to the row's start value, while a finite one out of
            // range is clamped, e.g. 150 on a 0–100 row becomes 100.
            double v = value is null ? row.Default : Clamp(row, value.Value) ?? row.Default;
            // Each time is kept once and they go in time order, so the curve keeps the same shape.
            var keys = value?.Keys.IsDefault == false
                ? value.Keys.Where(k => k is not null && double.IsFinite(k.Value))
                    .Select(k => k.Value != Math.Clamp(k.Value, row.Min, row.Max) ? k with { Value = Math.Clamp(k.Value, row.Min, row.Max) } : k)
                    .GroupBy(k => k.At).Select(g => g.Last()).OrderBy(k => k.At).ToImmutableArray()
                : [];
            // The row is left as is only when its value and its keys both came through unchanged
            // and a row that cannot be animated holds no keys; any difference rewrites it.
            if (value is not null && v.Equals(value.Value) && (!value.Keys.IsDefault && keys.SequenceEqual(value.Keys)) && (row.Animatable || keys.IsEmpty))
                continue;
            // A row that cannot be animated loses all its keys, even valid ones.
            values = values.SetItem(key, (value ?? new AnimatedValue()) with { Value = v, Keys = row.Animatable ? keys : [] });
        }
        // The same entry is returned when no row changed, which Clean relies on to tell whether
        // anything was cleaned.
        return ReferenceEquals(values, entry.Values) ? entry : entry with { Values = values };
    }

    /// <summary>
    /// The back part starts "offset" later in the source, so its keys move earlier by that amount;
    /// the front keeps its own times.
    /// </summary>
    public override (Clip Front, Clip Back) Split(Clip front, Clip back, long offset) =>
        (front, Shift(back, -offset));

    /// <summary>
    /// Moving the start later by "by" pulls every key earlier by the same amount, so each keyframe
    /// stays at the same source moment.
    /// </summary>
    public override Clip MoveStart(Clip clip, long by) => Shift(clip, -by);

    /// <summary>
    /// Only animated rows depend on the clip's timing; fixed values do not.
    /// </summary>
    public override bool TiedToEnd(Clip clip)
    {
        var entry = EntryOf(clip);
        return entry is not null && entry.Values.Values.Any(v => v?.IsAnimated == true);
    }

    public override bool ChangesOutput(MediaClip clip) => EntryOf(clip) is not null;

    /// <summary>Moves the time of every animated value; what is written once stays.</summary>
    private Clip Shift(Clip clip, long by)
    {
        if (by == 0 || clip is not MediaClip media || EntryOf(media) is not { } entry)
            return clip;
        var values = entry.Values;
        foreach (var (key, value) in entry.Values)
            if (value?.IsAnimated == true)
                values = values.SetItem(key, value with { Keys = ImmutableCollectionsMarshal.AsImmutableArray(value.Keys.Select(k => k with { At = k.At + by }).ToArray()) });
        // The entry is replaced where it sits, so the order of effects in the chain is kept.
        return ReferenceEquals(values, entry.Values) ? clip : media with { Effects = media.Effects.SetItem(media.Effects.IndexOf(entry), entry with { Values = values }) };
    }

    // ---- filter text ---------------------------------------------------------------------

    public sealed override void Video(VideoEffectContext context)
    {
        if (EntryOf(context.Clip) is not { } entry)
            return;
        // The value function is handed to the subclass so every row is read relative to stream
        // time "t".
        var filter = VideoFilter(context, row => context.Value(ValueOf(entry, row), "t"));
        if (!string.IsNullOrEmpty(filter))
            context.Chain.Add(filter);
    }

    public sealed override void Audio(AudioEffectContext context)
    {
        if (EntryOf(context.Clip) is not { } entry)
            return;
        var filter = AudioFilter(context, row => context.Value(ValueOf(entry, row), "t"));
        if (!string.IsNullOrEmpty(filter))
            context.Chain.Add(filter);
    }

    /// <summary>Video filter text, or null. Values are read through <paramref name="value"/>, which turns them into stream-time text.</summary>
    protected virtual string? VideoFilter(VideoEffectContext context, Func<EffectRowDef, string> value) => null;

    /// <summary>Audio filter text, or null.</summary>
    protected virtual string? AudioFilter(AudioEffectContext context, Func<EffectRowDef, string> value) => null;
}
