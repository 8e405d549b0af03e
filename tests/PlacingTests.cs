/*
 * Checks clip placement by applying AppendClip and PlaceClip to small projects and reading the
 * result back through clip and track lookups. ProjectRules.Validate confirms that each edited
 * project still keeps its rules. The expected numbers rest on the default project's first pair
 * ending at frame 300 and on each new source being 120 frames long. Refusals are checked through
 * the text that Refusal returns, so a refused command shows up as words rather than as a changed
 * project.
 */
namespace EVRARO.Editing.Tests;

public class PlacingTests
{
    [Fact]
    public void AppendClip_puts_picture_and_sound_after_the_end_linked()
    {
        var project = Make.Project().Apply(new AppendClip(Make.Source()));

        // The appended source is added to the source list beside the default one, so the new clips
        // draw on Sources[1].
        Assert.Equal(2, project.Sources.Length);
        var video = project.Clip<VideoClip>(TrackKind.Video, 1);
        var audio = project.Clip<AudioClip>(TrackKind.Audio, 1);
        Assert.Equal((300L, 120L), (video.Start, video.Length));
        Assert.Equal((300L, 120L), (audio.Start, audio.Length));
        Assert.Equal(project.Sources[1].Id, video.SourceId);
        Assert.Equal(video.LinkId, audio.LinkId);
        // The new pair gets a link id of its own, so it is not grouped with the default pair.
        Assert.NotEqual(project.Clip<VideoClip>(TrackKind.Video).LinkId, video.LinkId);
        Assert.Empty(ProjectRules.Validate(project));
    }

    [Fact]
    public void PlaceClip_makes_the_audio_track_of_the_same_index()
    {
        var project = Make.Project().Apply(new AddTrack(TrackKind.Video));
        var v2 = project.Track(TrackKind.Video, 1);

        // Only the video track id is given, yet the linked audio lands on a second audio track,
        // which the placement must add because the project starts with one.
        project = project.Apply(new PlaceClip(Make.Source(), v2.Id, 50, In: 30, Length: 60));

        var video = project.Clip<VideoClip>(TrackKind.Video, 0, track: 1);
        var audio = project.Clip<AudioClip>(TrackKind.Audio, 0, track: 1);
        Assert.Equal((50L, 60L, 30L), (video.Start, video.Length, video.In));
        Assert.Equal((50L, 60L, 30L), (audio.Start, audio.Length, audio.In));
        Assert.Equal(2, ProjectQueries.TracksOf(project, TrackKind.Audio).Length);
        Assert.Empty(ProjectRules.Validate(project));
    }

    [Fact]
    public void Placing_moves_past_what_is_there_and_shortens_into_a_gap()
    {
        var project = Make.Project().Apply(new AppendClip(Make.Source()));
        // Deleting without ripple frees [0, 300) and takes the linked audio along, as the single
        // audio clip asserted at the end shows.
        project = project.Apply(new DeleteClips([project.Clip<VideoClip>(TrackKind.Video).Id], Ripple: false));
        var v1 = project.Track(TrackKind.Video).Id;

        // The gap [0, 300) is free again; a wish at 280 for 60 frames gets the 20 left before the next clip.
        var placed = project.Apply(new PlaceClip(Make.Source(), v1, 280, Length: 60));
        Assert.Equal((280L, 20L), (placed.Clip<VideoClip>(TrackKind.Video).Start, placed.Clip<VideoClip>(TrackKind.Video).Length));
        // A wish inside a clip moves to its end.
        var moved = project.Apply(new PlaceClip(Make.Source(), v1, 310, Length: 10, WithLinkedAudio: false));
        // 310 lies inside the appended clip at [300, 420), so the new clip starts at 420.
        Assert.Equal(420, moved.Track(TrackKind.Video).Clips[^1].Start);
        Assert.Single(moved.Track(TrackKind.Audio).Clips);
    }

    [Fact]
    public void Placing_is_refused_on_a_subtitle_track_and_for_a_source_under_a_frame()
    {
        var project = Make.Project();
        Assert.Contains("자막 트랙", project.Refusal(new PlaceClip(Make.Source(), project.Track(TrackKind.Subtitle).Id, 0)));
        Assert.Contains("한 프레임", project.Refusal(new AppendClip(Make.Source(seconds: 0.01))));
        Assert.Contains("소리가 없는", project.Refusal(new PlaceClip(Make.Source(audio: false), project.Track(TrackKind.Audio).Id, 0)));
    }
}
