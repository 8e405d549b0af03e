/*
 * Tests clip commands on the starting project: split, trim, move, delete, reorder, paste, relink,
 * adding and removing tracks, and linking. That project has one video track holding a 300-frame
 * picture at 0, linked to a sound clip on the same span, followed by an audio track and a subtitle
 * track. Several tests append a 120-frame clip from a second source, which lands at 300. An edit
 * to one clip reaches its link partners unless WithLinked is false, and most tests also require
 * ProjectRules.Validate to return nothing.
 */
namespace EVRARO.Editing.Tests;

public class ClipEditTests
{
    static readonly Project Start = Make.Project();
    static string V(Project p, int i = 0) => p.Clip<VideoClip>(TrackKind.Video, i).Id;

    [Fact]
    public void SplitClips_cuts_the_link_group_and_links_the_rear_pieces_anew()
    {
        var project = Start.Apply(new SplitClips([V(Start)], 100));

        var (front, rear) = (project.Clip<VideoClip>(TrackKind.Video, 0), project.Clip<VideoClip>(TrackKind.Video, 1));
        var rearAudio = project.Clip<AudioClip>(TrackKind.Audio, 1);
        // The front piece is 0..100 and reads from source frame 0. The rear piece has 200 frames
        // and reads from frame 100.
        Assert.Equal((0L, 100L, 0L), (front.Start, front.Length, front.In));
        Assert.Equal((100L, 200L, 100L), (rear.Start, rear.Length, rear.In));
        // The front keeps the old link id, and the rear picture and rear sound share a new one.
        Assert.Equal(Start.Clip<VideoClip>(TrackKind.Video).LinkId, front.LinkId);
        Assert.NotNull(rear.LinkId);
        Assert.NotEqual(front.LinkId, rear.LinkId);
        Assert.Equal(rear.LinkId, rearAudio.LinkId);
        Assert.Empty(ProjectRules.Validate(project));

        // Cut alone, the picture leaves its group; the sound it was linked to is released too.
        var alone = Start.Apply(new SplitClips([V(Start)], 100, WithLinked: false));
        Assert.All(ProjectQueries.AllClips(alone), x => Assert.Null(((MediaClip)x.Clip).LinkId));
        // Frame 300 is the clip's end, so there is nothing to cut.
        Assert.Contains("자를 자리", Start.Refusal(new SplitClips([V(Start)], 300)));
    }

    [Fact]
    public void TrimClip_moves_an_edge_of_the_group_within_the_source_and_the_neighbours()
    {
        // TrimClip takes the frame the edge moves to. Here the start goes to 30 on both linked
        // clips, which leaves 270 frames that read from source frame 30.
        var trimmed = Start.Apply(new TrimClip(V(Start), ClipEdge.Start, 30));
        Assert.All(ProjectQueries.AllClips(trimmed), x => Assert.Equal((30L, 270L, 30L), (x.Clip.Start, x.Clip.Length, ((MediaClip)x.Clip).In)));

        // Back out past the source's head: stops at In 0.
        var back = trimmed.Apply(new TrimClip(V(trimmed), ClipEdge.Start, -100));
        Assert.Equal((0L, 300L, 0L), (back.Clip<VideoClip>(TrackKind.Video).Start, back.Clip<VideoClip>(TrackKind.Video).Length, back.Clip<VideoClip>(TrackKind.Video).In));

        // The end stops at the source's tail, and at the next clip.
        var end = trimmed.Apply(new TrimClip(V(trimmed), ClipEdge.End, 100)).Apply(new TrimClip(V(trimmed), ClipEdge.End, 900));
        Assert.Equal(300, end.Clip<VideoClip>(TrackKind.Video).End);
        // After the split, the front's end is set to 60. Asking for 250 then stops at 100, where
        // the rear piece begins.
        var shortened = Start.Apply(new SplitClips([V(Start)], 100)).Apply(new TrimClip(V(Start), ClipEdge.End, 60));
        var blocked = shortened.Apply(new TrimClip(V(shortened), ClipEdge.End, 250));
        Assert.Equal(100, blocked.Clip<VideoClip>(TrackKind.Video).End);
    }

    [Fact]
    public void TrimClip_with_ripple_keeps_the_start_and_pulls_what_follows()
    {
        var split = Start.Apply(new SplitClips([V(Start)], 100));

        // With ripple, the front keeps start 0 and reads from 40, so it spans 0..60. The rear
        // picture and rear sound move back 40 frames to 60..260.
        var rippled = split.Apply(new TrimClip(V(split), ClipEdge.Start, 40, Ripple: true));

        Assert.Equal([(0L, 60L), (60L, 260L)], rippled.Track(TrackKind.Video).Clips.Select(c => (c.Start, c.End)));
        Assert.Equal([(0L, 60L), (60L, 260L)], rippled.Track(TrackKind.Audio).Clips.Select(c => (c.Start, c.End)));
        Assert.Equal(40, rippled.Clip<VideoClip>(TrackKind.Video).In);
        // Pulling one side of a link group alone is refused.
        var unlinkedTrim = new TrimClip(V(split), ClipEdge.End, 50, Ripple: true, WithLinked: false);
        Assert.Contains("링크된 짝", split.Refusal(unlinkedTrim));
    }

    [Fact]
    public void MoveClips_moves_in_time_and_across_tracks_up_to_eight()
    {
        // A shift of 1 creates a second video track for the picture and a second audio track for
        // its sound, and both clips start at 50.
        var moved = Start.Apply(new MoveClips([V(Start)], 50, TrackShift: 1));

        Assert.Empty(moved.Track(TrackKind.Video).Clips);
        Assert.Equal(50, moved.Clip<VideoClip>(TrackKind.Video, 0, track: 1).Start);
        Assert.Equal(50, moved.Clip<AudioClip>(TrackKind.Audio, 0, track: 1).Start);
        Assert.Empty(ProjectRules.Validate(moved));

        // A shift to a ninth track is refused, and so is a shift before the first track.
        Assert.Contains("8개", Start.Refusal(new MoveClips([V(Start)], 0, TrackShift: 8)));
        Assert.Contains("앞 트랙", Start.Refusal(new MoveClips([V(Start)], 0, TrackShift: -1)));
        // Moving before frame 0 stops at 0; a move onto another clip is pushed past it.
        var appended = Start.Apply(new AppendClip(Make.Source()));
        // The appended clip moved by -350 would start at -50, so it stops at 0. It then lands on
        // the clip already there and is pushed past it to 300.
        var pushed = appended.Apply(new MoveClips([V(appended, 1)], -350));
        Assert.Equal([0L, 300L], pushed.Track(TrackKind.Video).Clips.Select(c => c.Start));
    }

    [Fact]
    public void DeleteClips_with_ripple_closes_the_gap_and_prunes_unused_sources()
    {
        var project = Start.Apply(new AppendClip(Make.Source()));

        // The ripple delete pulls the 120-frame picture and its sound back to 0. The deleted
        // clip's source is no longer used, so it is dropped from Sources.
        var deleted = project.Apply(new DeleteClips([V(project)], Ripple: true));

        Assert.Equal((0L, 120L), (deleted.Clip<VideoClip>(TrackKind.Video).Start, deleted.Clip<VideoClip>(TrackKind.Video).End));
        Assert.Equal((0L, 120L), (deleted.Clip<AudioClip>(TrackKind.Audio).Start, deleted.Clip<AudioClip>(TrackKind.Audio).End));
        Assert.Equal(project.Sources[1], Assert.Single(deleted.Sources));
        Assert.Contains("뺄 클립", project.Refusal(new DeleteClips(["nothing"], true)));
    }

    [Fact]
    public void ReorderClip_lays_V1_end_to_end_and_brings_the_linked_sound()
    {
        var project = Start.Apply(new AppendClip(Make.Source()));

        // Moving the appended clip to position 0 lays V1 end to end: the appended clip takes
        // 0..120 and the 300-frame clip follows at 120..420. The sound follows the same order.
        var reordered = project.Apply(new ReorderClip(V(project, 1), 0));

        Assert.Equal([(0L, 120L), (120L, 420L)], reordered.Track(TrackKind.Video).Clips.Select(c => (c.Start, c.End)));
        Assert.Equal(V(project, 1), V(reordered, 0));
        Assert.Equal([(0L, 120L), (120L, 420L)], reordered.Track(TrackKind.Audio).Clips.Select(c => (c.Start, c.End)));
        // This reorder leaves the order as it is, so Apply returns the very same project object.
        Assert.Same(reordered, reordered.Apply(new ReorderClip(V(reordered, 0), 1)));
        Assert.Contains("V1", project.Refusal(new ReorderClip(project.Clip<AudioClip>(TrackKind.Audio).Id, 1)));
    }

    [Fact]
    public void Copied_clips_paste_into_another_project_which_takes_in_their_source()
    {
        var copied = ClipCopy.From(Start, [V(Start)]);
        Assert.Single(copied);

        var other = ProjectFactory.FromVideo(Make.File("b.mp4"), Make.Probe(20), null, null);
        // The paste asks for frame 100 but the clip lands at 600 and keeps its 300 frames. Its
        // source becomes a second entry in Sources, and it has no link.
        var pasted = other.Apply(new PasteClips(copied, 100));

        Assert.Equal(2, pasted.Sources.Length);
        var video = pasted.Clip<VideoClip>(TrackKind.Video, 1);
        Assert.Equal((600L, 300L), (video.Start, video.Length));
        Assert.Equal(pasted.Sources[1].Id, video.SourceId);
        Assert.Null(video.LinkId);
        Assert.Empty(ProjectRules.Validate(pasted));

        // Copied with its sound, the pair stays linked under a new link.
        var pair = Start.Apply(new PasteClips(ClipCopy.From(Start, ProjectQueries.WithLinked(Start, [V(Start)])), 0));
        var (v, a) = (pair.Clip<VideoClip>(TrackKind.Video, 1), pair.Clip<AudioClip>(TrackKind.Audio, 1));
        Assert.Equal((300L, v.LinkId), (a.Start, a.LinkId));
        Assert.NotEqual(Start.Clip<VideoClip>(TrackKind.Video).LinkId, v.LinkId);
        Assert.Single(pair.Sources);
    }

    [Fact]
    public void RelinkSource_points_every_clip_at_the_new_file_when_it_fits()
    {
        var replacement = ProjectFactory.SourceFrom(Make.File("moved.mp4"), Make.Probe(12));

        // The source keeps its id, so the clips that use it still match, and it takes the new
        // resolved path. A shorter probe is refused, and so is a probe without audio.
        var relinked = Start.Apply(new RelinkSource(Start.Sources[0].Id, replacement));

        Assert.Equal(replacement.ResolvedPath, relinked.Sources[0].ResolvedPath);
        Assert.Equal(Start.Sources[0].Id, relinked.Sources[0].Id);
        Assert.Contains("짧습니다", Start.Refusal(new RelinkSource(Start.Sources[0].Id, ProjectFactory.SourceFrom(Make.File("s.mp4"), Make.Probe(5)))));
        Assert.Contains("소리가 없습니다", Start.Refusal(new RelinkSource(Start.Sources[0].Id, ProjectFactory.SourceFrom(Make.File("m.mp4"), Make.Probe(12, audio: false)))));
    }

    [Fact]
    public void Tracks_are_added_at_the_end_of_their_kind_and_removed_but_not_the_first()
    {
        // The new video track goes after the existing video track and before the audio track.
        var project = Start.Apply(new AddTrack(TrackKind.Video));
        Assert.Equal([TrackKind.Video, TrackKind.Video, TrackKind.Audio, TrackKind.Subtitle], project.Tracks.Select(t => t.Kind));
        Assert.Equal("Video 2", project.Track(TrackKind.Video, 1).Name);

        // Six more video tracks make eight, and a ninth is refused.
        var eight = Enumerable.Range(0, 6).Aggregate(project, (p, _) => p.Apply(new AddTrack(TrackKind.Video)));
        Assert.Contains("8개", eight.Refusal(new AddTrack(TrackKind.Video)));

        var moved = project.Apply(new MoveClips([V(project)], 0, TrackShift: 1));
        var removed = moved.Apply(new RemoveTrack(moved.Track(TrackKind.Video, 1).Id));
        Assert.Single(ProjectQueries.TracksOf(removed, TrackKind.Video));
        // The sound is left alone, unlinked; the source it uses stays.
        Assert.Null(removed.Clip<AudioClip>(TrackKind.Audio, 0, track: 1).LinkId);
        Assert.Single(removed.Sources);
        Assert.Contains("첫 트랙", Start.Refusal(new RemoveTrack(Start.Track(TrackKind.Audio).Id)));
    }

    [Fact]
    public void SetLink_links_one_picture_with_sound_of_the_same_span_and_unlinks()
    {
        // ids holds the picture and its linked sound.
        var ids = ProjectQueries.WithLinked(Start, [V(Start)]);
        var unlinked = Start.Apply(new SetLink(ids, false));
        Assert.All(ProjectQueries.AllClips(unlinked), x => Assert.Null(((MediaClip)x.Clip).LinkId));

        var linked = unlinked.Apply(new SetLink(ids, true));
        Assert.Equal(2, ProjectQueries.LinkGroup(linked, ids[0]).Length);

        // Moving one clip's end to 200 gives the two clips different spans, so linking them is
        // refused. Linking the second id alone is also refused.
        var trimmed = unlinked.Apply(new TrimClip(ids[0], ClipEdge.End, 200));
        Assert.Contains("같은 자리", trimmed.Refusal(new SetLink(ids, true)));
        Assert.Contains("영상 하나", unlinked.Refusal(new SetLink([ids[1]], true)));
    }
}
