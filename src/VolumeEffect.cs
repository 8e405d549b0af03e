/*
 * An effect backed by AudioClip.VolumeDb rather than by an effect entry. Check reports a
 * non-finite gain, Clean passes the value through ProjectRules.CleanVolume, and Audio adds a
 * volume filter only when the gain is finite and not zero.
 */
using System;using System.Collections.Generic;

namespace EVRARO.Editing;

/// <summary>
/// Loudness of an audio clip's own sound. The value already lived on
/// <see cref="AudioClip.VolumeDb"/>; this effect edits that field instead of keeping its own.
/// </summary>
public sealed class VolumeEffect : Effect
{
    public static VolumeEffect Instance { get; } = new();

    private VolumeEffect()
    {
    }

    public override string Id => "volume";
    public override string Name => "볼륨";

    public override bool AppliesTo(Clip clip) => clip is AudioClip;
    public override bool ChangesOutput(MediaClip clip) => clip is AudioClip audio && audio.VolumeDb != 0;

    public override int ChainOrder => -1;

    public override bool HasOwnInspector => true;

    public override IReadOnlyList<EffectRowDef> Rows { get; } =
    [
        new("db", "볼륨", ProjectRules.MinVolumeDb, ProjectRules.MaxVolumeDb, 0, 0.1, "dB", 1, false),
    ];

    public override void Check(MediaClip clip, Action<string> problem)
    {
        if (clip is AudioClip audio && !double.IsFinite(audio.VolumeDb))
            problem("볼륨 값이 잘못됐습니다 · " + clip.Id);
    }

    /// <summary>
    /// Clips that are not audio clips pass through unchanged.
    /// </summary>
    public override MediaClip Clean(MediaClip clip) =>
        clip is AudioClip audio
            ? audio with { VolumeDb = ProjectRules.CleanVolume(audio.VolumeDb) }
            : clip;

    public override void Audio(AudioEffectContext context)
    {
        var db = context.Clip.VolumeDb;
        // A gain of 0 adds no filter, which matches ChangesOutput. A non-finite gain is also
        // skipped, so no bad number reaches the filter text. For example, -6 becomes "volume="
        // plus FilterGraph.Number(-6) plus "dB".
        if (double.IsFinite(db) && db != 0)
            context.Chain.Add($"volume={FilterGraph.Number(db)}dB");
    }
}
