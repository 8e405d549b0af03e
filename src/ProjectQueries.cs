using System.Collections.Immutable;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace EVRARO.Editing;

public static class ProjectQueries
{
    public const string SourcePrefix = "s", TrackPrefix = "t", ClipPrefix = "c", LinkPrefix = "L";

    /// <summary>
    /// One index per project instance, dropped with the project; since a project is only ever read
    /// here, an edit yields a new instance and so a fresh index.
    /// </summary>
    static readonly ConditionalWeakTable<Project, Lookup> Lookups = new();

    /// <summary>
    /// Built on first use and reused for every later lookup on the same project.
    /// </summary>
    static Lookup Index(Project project) => Lookups.GetValue(project, static p => new(p));

    /// <summary>The sequence length: where the whole project ends.</summary>
    public static long SequenceLength(Project project)
    {
        // Starting at 0 keeps an empty sequence at length 0 and ignores clips that end before
        // frame 0.
        long end = 0;
        foreach (var track in project.Tracks)
            foreach (var clip in track.Clips)
                if (clip.End > end) end = clip.End;
        return end;
    }

    /// <summary>Where the existing material begins (0 when the sequence is empty).</summary>
    public static long SequenceStart(Project project)
    {
        // Null until the first clip, so a sequence whose material all starts late reports that
        // start rather than 0.
        long? start = null;
        foreach (var track in project.Tracks)
            foreach (var clip in track.Clips)
                if (start is not { } s || clip.Start < s) start = clip.Start;
        // A clip starting before frame 0 is reported as starting at 0.
        return Math.Max(0, start ?? 0);
    }

    /// <summary>Where <paramref name="track"/> ends (0 when empty).</summary>
    public static long TrackEnd(Track track) => track.Clips.IsDefaultOrEmpty ? 0 : track.Clips.Max(c => c.End);

    /// <summary>The whole-frame length of <paramref name="source"/> at <paramref name="rate"/>.</summary>
    /// <remarks>0 when the source has no finite, positive duration, as with a still.</remarks>
    public static long SourceFrames(MediaSource source, FrameRate rate)
        => double.IsFinite(source.Duration) && source.Duration > 0 ? rate.FloorFrames(source.Duration) : 0;

    /// <summary>The whole-frame length of <paramref name="source"/> at the sequence rate.</summary>
    public static long SourceFrames(Project project, MediaSource source) => SourceFrames(source, project.Sequence.FrameRate);

    /// <summary>The video bit rate of <paramref name="source"/>, or, when the probe read none (a muxed file), the rate its size and
    /// length imply less the audio, or <c>0</c> when a still or an unprobed source has neither.</summary>
    public static int SourceVideoBitrate(MediaSource source)
    {
        if (source.VideoBitrate > 0) return source.VideoBitrate;
        if (source.Still || source.Loops || source.Size <= 0 || !double.IsFinite(source.Duration) || source.Duration <= 0) return 0;
        // Bits per second of the whole file: a 10 MB file over 8 s gives 10,000,000 × 8 / 8 =
        // 10,000,000.
        var muxed = source.Size * 8d / source.Duration;
        // The audio share is taken off and the result held between 0 and int.MaxValue, so a short,
        // heavy file cannot overflow the cast.
        return (int)Math.Min(int.MaxValue, Math.Max(0, muxed - SourceAudioBitrate(source)));
    }

    /// <summary>The audio bit rate of <paramref name="source"/>, or, when the probe read none, a nominal 128 kbit/s when it has
    /// sound, or <c>0</c> when it has none.</summary>
    public static int SourceAudioBitrate(MediaSource source)
        => source.AudioBitrate > 0 ? source.AudioBitrate : source.HasAudio ? 128_000 : 0;

    /// <summary>The kind of track a clip belongs on.</summary>
    public static TrackKind KindOf(Clip clip) => TrackKinds.Of(clip);

    /// <summary>The tracks of one kind in top-to-bottom order.</summary>
    public static ImmutableArray<Track> TracksOf(this Project project, TrackKind kind)
        => [.. project.Tracks.Where(t => t.Kind == kind)];

    /// <summary>The track with the given identifier, or <see langword="null"/> when there is none.</summary>
    public static Track? FindTrack(this Project project, string trackId)
        => string.IsNullOrEmpty(trackId) ? null : Index(project).Tracks.GetValueOrDefault(trackId);

    /// <summary>The position of the identified track within its kind: V1, V2, A1 ...</summary>
    public static int IndexOf(Project project, string trackId)
    {
        var track = FindTrack(project, trackId);
        if (track is null) return -1;

        var index = 0;
        foreach (var candidate in project.Tracks)
        {
            // Compared before counting, so the first track of a kind gets index 0.
            if (candidate.Id == track.Id) return index;
            // Only tracks of the same kind move the count: with V, A, V the second video track is
            // 1.
            if (candidate.Kind == track.Kind) index++;
        }
        return -1;
    }

    /// <summary>The upper-cased label for the identified track, or empty.</summary>
    public static string Label(Project project, string trackId)
    {
        var track = FindTrack(project, trackId);
        return track is null ? "" : TrackKinds.Label(track.Kind, IndexOf(project, track.Id));
    }

    /// <summary>The track that sits at position <paramref name="index"/> within its kind, or <see langword="null"/>.</summary>
    public static Track? TrackAt(Project project, TrackKind kind, int index)
    {
        if (index < 0) return null;
        foreach (var track in project.Tracks)
            if (track.Kind == kind && index-- == 0) return track;
        return null;
    }

    /// <summary>The topmost track of a kind.</summary>
    public static Track? FirstTrack(Project project, TrackKind kind) => TrackAt(project, kind, 0);

    /// <summary>Every clip of the project with the track it sits on, top track first.</summary>
    public static IEnumerable<(Track Track, Clip Clip)> AllClips(this Project project)
    {
        foreach (var track in project.Tracks)
            foreach (var clip in track.Clips)
                yield return (track, clip);
    }

    /// <summary>The clip with the given identifier, or <see langword="null"/> when there is none.</summary>
    public static Clip? FindClip(this Project project, string clipId) => Locate(project, clipId)?.Clip;

    /// <summary>The track carrying the clip with the given identifier, or <see langword="null"/> when there is none.</summary>
    public static Track? TrackOf(Project project, string clipId) => Locate(project, clipId)?.Track;

    /// <summary>Both the track and the clip of the identifier, or <see langword="null"/> when there is none.</summary>
    public static (Track Track, Clip Clip)? Locate(Project project, string clipId)
    {
        if (string.IsNullOrEmpty(clipId)) return null;
        return Index(project).Clips.TryGetValue(clipId, out var found) ? found : null;
    }

    /// <summary>The media source with the given identifier, or <see langword="null"/> when there is none.</summary>
    public static MediaSource? FindSource(this Project project, string sourceId)
        => string.IsNullOrEmpty(sourceId) ? null : Index(project).Sources.GetValueOrDefault(sourceId);

    /// <summary>The media source behind <paramref name="clip"/>, or <see langword="null"/> when it is not a media clip.</summary>
    public static MediaSource? SourceOf(Project project, Clip clip)
        => clip is MediaClip media ? FindSource(project, media.SourceId) : null;

    /// <summary>The media sources that <paramref name="project"/> draws on but that cannot be reached on this machine, each appearing
    /// once.</summary>
    public static ImmutableArray<MediaSource> OfflineSources(Project project, long from = 0, long to = long.MaxValue, bool renderedOnly = false)
    {
        // The identifiers drawn on over the range, then the sources that answer to them, in the order they are kept: a clip whose
        // source has since been taken away is reported by its identifier instead.
        var drawn = new HashSet<string>(StringComparer.Ordinal);
        // Clips are taken to be in start order on each track, so the scan of a track stops at the
        // first clip starting at or past the range end.
        foreach (var track in project.Tracks)
        {
            if (renderedOnly && !track.Enabled) continue;
            foreach (var clip in track.Clips)
            {
                if (clip.Start >= to) break;
                // Empty clips and clips ending at or before the range start draw on nothing.
                if (clip is MediaClip media && clip.Length > 0 && clip.End > from) drawn.Add(media.SourceId);
            }
        }

        var gone = ImmutableArray.CreateBuilder<MediaSource>();
        foreach (var source in project.Sources)
            if (drawn.Remove(source.Id) && (source.IsOffline || !File.Exists(source.ResolvedPath))) gone.Add(source);
        // Reaching here, the only identifiers left are those no stored source answers to.
        foreach (var id in drawn) gone.Add(new() { Id = id, Name = id });
        return gone.ToImmutable();
    }

    /// <summary>The clips linked to the one given, that one included, or that one clip alone when it has no link; empty when there is
    /// no such clip.</summary>
    /// <remarks>The group is in track order.</remarks>
    public static ImmutableArray<Clip> LinkGroup(Project project, string clipId)
    {
        if (Locate(project, clipId) is not (_, var clip)) return [];
        // A clip with no link, or one that is not a media clip, forms a group of one.
        if (clip is not MediaClip { LinkId.Length: > 0 } media) return [clip];

        // A copy of the indexed list, so a caller cannot change the shared index through it.
        return Index(project).Links.TryGetValue(media.LinkId, out var group) ? [.. group] : [clip];
    }

    /// <summary>The given clip identifiers together with those of the clips linked to them, each clip once, in the order first
    /// met.</summary>
    public static ImmutableArray<string> WithLinked(Project project, IEnumerable<string> clipIds)
    {
        var ids = new List<string>();
        var linked = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in clipIds)
            foreach (var clip in LinkGroup(project, id))
                if (linked.Add(clip.Id)) ids.Add(clip.Id);
        return [.. ids];
    }

    /// <summary>The identifiers among <paramref name="clipIds"/> that the project still has, each once and in the order given.</summary>
    public static ImmutableArray<string> Existing(Project project, IEnumerable<string> clipIds)
    {
        var all = Index(project).Clips;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Null identifiers are skipped rather than thrown on by the dictionary lookup.
        return [.. clipIds.Where(id => id is not null && all.ContainsKey(id) && seen.Add(id))];
    }

    /// <summary>The clip sitting on <paramref name="frame"/>, or <see langword="null"/> when that is a gap. A half-open range is taken:
    /// a clip claims its first frame and does not claim the one it ends on.</summary>
    public static Clip? ClipAt(Track track, long frame)
    {
        foreach (var clip in track.Clips)
        {
            // Clips are taken to be in start order, so none after this one can cover the frame.
            if (clip.Start > frame) break;
            // Start is already at or before the frame, so only the end decides.
            if (frame < clip.End) return clip;
        }
        return null;
    }

    /// <summary>Every clip sitting on <paramref name="frame"/>, going through the project's tracks in order.</summary>
    /// <remarks>None from a disabled track when <paramref name="enabledOnly"/> is set.</remarks>
    public static ImmutableArray<(Track Track, Clip Clip)> ClipsAt(Project project, long frame, bool enabledOnly = false)
    {
        var found = ImmutableArray.CreateBuilder<(Track, Clip)>();
        foreach (var track in project.Tracks)
        {
            if (enabledOnly && !track.Enabled) continue;
            if (ClipAt(track, frame) is { } clip) found.Add((track, clip));
        }
        return found.ToImmutable();
    }

    /// <summary>Every clip the half-open range [<paramref name="from"/>, <paramref name="to"/>) overlaps, by track.</summary>
    /// <remarks>None from a disabled track when <paramref name="enabledOnly"/> is set.</remarks>
    public static ImmutableArray<(Track Track, Clip Clip)> ClipsIn(this Project project, long from, long to, bool enabledOnly = false)
    {
        var found = ImmutableArray.CreateBuilder<(Track, Clip)>();
        // An empty or reversed range overlaps nothing.
        if (to <= from) return found.ToImmutable();
        foreach (var track in project.Tracks)
        {
            if (enabledOnly && !track.Enabled) continue;    // A disabled track is not on the screen: it neither surfaces its own frame nor plays its sound.
            foreach (var clip in track.Clips)
            {
                if (clip.Start >= to) break;                // In order: nothing further along overlaps either.
                if (clip.End > from) found.Add((track, clip));
            }
        }
        return found.ToImmutable();
    }

    /// <summary>Every place a clip begins or ends, ascending, including the start of the sequence itself.</summary>
    /// <remarks>The clips in <paramref name="exclude"/> are left out; <paramref name="captions"/> unset leaves the caption tracks
    /// out.</remarks>
    public static ImmutableArray<long> EditPoints(Project project, IEnumerable<string>? exclude = null, bool captions = true)
    {
        var ignored = exclude is null ? null : new HashSet<string>(exclude, StringComparer.Ordinal);
        // Frame 0 is always a point, even with no clips, so snapping can always reach the sequence
        // start.
        var points = new SortedSet<long> { 0 };
        foreach (var track in project.Tracks)
        {
            if (!captions && track.Kind == TrackKind.Subtitle) continue;
            foreach (var clip in track.Clips)
            {
                // Excluded clips, such as the ones being dragged, must not snap to their own
                // edges.
                if (ignored is not null && ignored.Contains(clip.Id)) continue;
                points.Add(clip.Start);
                points.Add(clip.End);
            }
        }
        return [.. points];
    }

    /// <summary>The nearest edit point strictly after <paramref name="frame"/>, or <see langword="null"/> when there is none.</summary>
    public static long? NextEditPoint(Project project, long frame, bool captions = true)
    {
        foreach (var point in EditPoints(project, null, captions))
            if (point > frame) return point;
        return null;
    }

    /// <summary>The nearest edit point strictly before <paramref name="frame"/>, or <see langword="null"/> when there is none.</summary>
    public static long? PreviousEditPoint(Project project, long frame, bool captions = true)
    {
        long? found = null;
        foreach (var point in EditPoints(project, null, captions))
            if (point >= frame) break;
            else found = point;
        return found;
    }

    /// <summary>The nearest of <paramref name="points"/> to <paramref name="frame"/> within <paramref name="tolerance"/>, or the frame itself.</summary>
    public static long Snap(long frame, IReadOnlyList<long> points, long tolerance)
    {
        long best = frame;
        // One past the tolerance, so a point exactly at the tolerance still wins.
        long gap = tolerance + 1;
        foreach (var point in points)
        {
            var distance = Math.Abs(point - frame);
            // Strictly less, so on a tie the earlier point in the list is kept.
            if (distance < gap) { gap = distance; best = point; }
        }
        // With frame 100, points 90 and 104 and tolerance 5, the result is 104; with tolerance 3
        // it stays 100.
        return gap > tolerance ? frame : best;
    }

    /// <summary>Where the marks put the work, clamped to the sequence: from the start of the material to its end when no mark is set.</summary>
    /// <remarks>An empty range is a real outcome, not an error: marks that pass each other name nothing, and what they name is empty.</remarks>
    public static (long, long) MarkedRange(Project project)
    {
        var length = SequenceLength(project);
        // With no in mark the range starts where material starts, not at 0.
        var from = Math.Clamp(project.Marks.In ?? SequenceStart(project), 0, length);
        var to = Math.Clamp(project.Marks.Out ?? length, 0, length);
        // Crossed marks give an empty range at the in point rather than a reversed one.
        return to > from ? (from, to) : (from, from);
    }

    /// <summary>Where an export puts its work: the sequence, from beginning to end, when <paramref name="whole"/>; the range the marks
    /// name otherwise.</summary>
    public static (long, long) ExportRange(Project project, bool whole)
        => whole ? (0, SequenceLength(project)) : MarkedRange(project);

    /// <summary>The frames the loop marks name, or <see langword="null"/> when no loop is set or its out does not lie after its
    /// in.</summary>
    public static (long In, long Out)? LoopRange(Project project)
        => project.Marks is { LoopIn: { } i, LoopOut: { } o } && o > i ? (i, o) : null;

    /// <summary>Where a play runs: the loop when one is set, the marked range otherwise.</summary>
    public static (long From, long To) PlayRange(Project project) => LoopRange(project) ?? MarkedRange(project);

    /// <summary>The whole number an identifier ends in, or 0 when it ends in none or is nothing but digits.</summary>
    public static int IdNumber(string id)
    {
        if (string.IsNullOrEmpty(id)) return 0;
        // Counts trailing ASCII digits only, so other Unicode digits end the run.
        var digits = 0;
        while (digits < id.Length && char.IsAsciiDigit(id[id.Length - 1 - digits])) digits++;
        // "c12" gives 12; "c" and "123" give 0, and so does a digit run too long for an int, as
        // the parse then fails.
        return digits == 0 || digits == id.Length ? 0
            : int.TryParse(id.AsSpan(id.Length - digits), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var number) ? number
            : 0;
    }

    /// <summary>Every identifier the project holds: of its sources, of its tracks, and of its clips and their link groups.</summary>
    public static HashSet<string> UsedIds(Project project)
    {
        var used = new HashSet<string>(StringComparer.Ordinal);
        foreach (var source in project.Sources) used.Add(source.Id);
        foreach (var track in project.Tracks)
        {
            used.Add(track.Id);
            foreach (var clip in track.Clips)
            {
                used.Add(clip.Id);
                // Link identifiers share the namespace, so a new clip or track id can never equal
                // a live link id.
                if (clip is MediaClip { LinkId.Length: > 0 } media) used.Add(media.LinkId);
            }
        }
        return used;
    }

    /// <summary>Mints an identifier with a prefix and stamps where the counter has got to onto the project, once.</summary>
    /// <remarks>For one identifier alone. Taking several from the same project is what <see cref="IdPool"/> is for, which reads the
    /// identifiers in use once rather than as often as an identifier is taken.</remarks>
    public static Project TakeId(Project project, string prefix, out string id)
    {
        var pool = new IdPool(project);
        id = pool.Take(prefix);
        // Stamping the same project the pool read moves its counter past the taken identifier.
        return pool.Stamp(project);
    }

    /// <summary>The identifiers of the clips that <paramref name="after"/> holds and <paramref name="before"/> does not, in the order
    /// <paramref name="after"/> holds them.</summary>
    public static ImmutableArray<string> AddedClipIds(Project before, Project after)
    {
        // Ordinal comparison, matching the index, so identifiers differing only in case count as
        // different.
        var old = AllClips(before).Select(x => x.Clip.Id).ToHashSet(StringComparer.Ordinal);
        return [.. AllClips(after).Select(x => x.Clip.Id).Where(id => !old.Contains(id))];
    }

    /// <summary>The identifiers of the tracks that <paramref name="after"/> holds and <paramref name="before"/> does not, in the order
    /// <paramref name="after"/> holds them.</summary>
    public static ImmutableArray<string> AddedTrackIds(Project before, Project after)
    {
        var old = before.Tracks.Select(t => t.Id).ToHashSet(StringComparer.Ordinal);
        return [.. after.Tracks.Select(t => t.Id).Where(id => !old.Contains(id))];
    }

    /// <summary>The project's clips, links, tracks and sources by identifier, built once per project.</summary>
    sealed class Lookup
    {
        public readonly Dictionary<string, (Track Track, Clip Clip)> Clips = new(StringComparer.Ordinal);
        public readonly Dictionary<string, List<Clip>> Links = new(StringComparer.Ordinal);
        public readonly Dictionary<string, Track> Tracks = new(StringComparer.Ordinal);
        public readonly Dictionary<string, MediaSource> Sources = new(StringComparer.Ordinal);

        public Lookup(Project project)
        {
            // A default (uninitialised) array throws when enumerated, so it is treated as empty.
            if (!project.Sources.IsDefault)
                foreach (var source in project.Sources)
                    if (source?.Id is { } sourceId) Sources.TryAdd(sourceId, source);

            if (project.Tracks.IsDefault) return;
            foreach (var track in project.Tracks)
            {
                // Null tracks and clips, and clips without an identifier, are skipped rather than
                // failing the whole index.
                if (track is null) continue;
                if (track.Id is { } trackId) Tracks.TryAdd(trackId, track);
                if (track.Clips.IsDefault) continue;
                foreach (var clip in track.Clips)
                {
                    if (clip?.Id is not { } clipId) continue;
                    // The first clip with an identifier keeps it; a later duplicate stays out of
                    // the clip index.
                    Clips.TryAdd(clipId, (track, clip));
                    if (clip is MediaClip { LinkId: { Length: > 0 } linkId })
                    {
                        // Groups collect in track order then clip order, which is the order
                        // LinkGroup returns.
                        if (!Links.TryGetValue(linkId, out var group)) Links[linkId] = group = [];
                        group.Add(clip);
                    }
                }
            }
        }
    }
}
