using System.Collections.Immutable;
using EVRARO.Editing;

namespace EVRARO;

/// <summary>The tracks a new project starts with: their names, per kind.</summary>
public sealed record EditorTrackSet(ImmutableArray<string> Video, ImmutableArray<string> Audio, ImmutableArray<string> Subtitle)
{
    public static EditorTrackSet Default { get; } = new(
        [TrackKinds.DefaultName(TrackKind.Video, 0)], [TrackKinds.DefaultName(TrackKind.Audio, 0)], [TrackKinds.DefaultName(TrackKind.Subtitle, 0)]);

    public ImmutableArray<string> Names(TrackKind kind) => kind switch
    {
        TrackKind.Video => Video,
        TrackKind.Audio => Audio,
        _ => Subtitle,
    };

    /// <summary>One to <see cref="TrackKinds.MaxPerKind"/> tracks a kind, each name cleaned as a track name is.</summary>
    public EditorTrackSet Clean() => new(CleanNames(Video, TrackKind.Video), CleanNames(Audio, TrackKind.Audio), CleanNames(Subtitle, TrackKind.Subtitle));

    private static ImmutableArray<string> CleanNames(ImmutableArray<string> names, TrackKind kind)
    {
        var kept = (names.IsDefaultOrEmpty ? [null] : names.Take(TrackKinds.MaxPerKind).ToArray<string?>());
        return [.. kept.Select((name, index) => ProjectRules.CleanTrackName(name, kind, index))];
    }
}
