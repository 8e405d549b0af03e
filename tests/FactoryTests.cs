namespace EVRARO.Editing.Tests;

public class FactoryTests
{
    [Fact]
    public void FromVideo_links_picture_and_sound_over_the_whole_source()
    {
        var project = Make.Project();

        Assert.Equal((1920, 1080, "30", 48000, 2), (project.Sequence.Width, project.Sequence.Height, project.Sequence.FrameRate.ToString(), project.Sequence.SampleRate, project.Sequence.Channels));
        var video = project.Clip<VideoClip>(TrackKind.Video);
        var audio = project.Clip<AudioClip>(TrackKind.Audio);
        Assert.Equal((0L, 300L, 0L), (video.Start, video.Length, video.In));
        Assert.Equal((video.Start, video.Length, video.SourceId), (audio.Start, audio.Length, audio.SourceId));
        Assert.NotNull(video.LinkId);
        Assert.Equal(video.LinkId, audio.LinkId);
        Assert.Empty(project.Track(TrackKind.Subtitle).Clips);
        Assert.Empty(ProjectRules.Validate(project));
    }

    [Fact]
    public void Sound_only_gives_one_unlinked_audio_clip_and_a_sequence_from_the_profile()
    {
        var profile = EncodeArguments.ProfileOf(new Project()) with { Fps = 25, SampleRate = 44100, Channels = 1, AudioKbps = 128 };
        var probe = Make.Probe(2, video: false) with { SampleRate = 22050, Channels = 6 };

        var project = ProjectFactory.FromVideo(Make.File("talk.wav"), probe, null, null, profile);

        Assert.Equal((1920, 1080, "25", 44100, 1), (project.Sequence.Width, project.Sequence.Height, project.Sequence.FrameRate.ToString(), project.Sequence.SampleRate, project.Sequence.Channels));
        Assert.Empty(project.Track(TrackKind.Video).Clips);
        var audio = project.Clip<AudioClip>(TrackKind.Audio);
        Assert.Equal(50, audio.Length);
        Assert.Null(audio.LinkId);
    }

    [Fact]
    public void A_source_shorter_than_a_frame_is_refused()
    {
        Assert.Throws<InvalidDataException>(() => ProjectFactory.FromVideo(Make.File("blip.mp4"), Make.Probe(0.01), null, null));
    }

    [Fact]
    public void Captions_beside_the_video_become_subtitle_clips_and_turn_back()
    {
        var video = Make.File("talk.mp4");
        var set = new CaptionSet
        {
            Width = 960, Height = 540, Font = "Noto Sans",
            Captions =
            [
                new Caption { Text = "둘째", Start = 3, End = 4, X = 480, Y = 500, Size = 30 },
                new Caption { Text = "첫째", Start = 1, End = 3.5, X = 100, Y = 400, Size = 30, Bold = true },
                new Caption { Text = "밖", Start = 20, End = 21 },
            ],
        };
        CaptionFile.Write(CaptionFile.PathFor(video), set);

        var beside = ProjectFactory.CaptionsBeside(video);
        var project = ProjectFactory.FromVideo(video, Make.Probe(), beside, null);

        Assert.Equal("Noto Sans", project.CaptionFont);
        var clips = project.Track(TrackKind.Subtitle).Clips.Cast<CaptionClip>().ToList();
        Assert.Equal(["첫째", "둘째"], clips.Select(c => c.Text));
        // The second caption would overlap the first, so it starts where the first ends.
        Assert.Equal([(30L, 105L), (105L, 135L)], clips.Select(c => (c.Start, c.End)));
        Assert.Equal((200d, 800d, 60d, true), (clips[0].Look.X, clips[0].Look.Y, clips[0].Look.Size, clips[0].Look.Bold));
        Assert.Empty(ProjectRules.Validate(project));

        var back = ProjectFactory.ToCaptions(clips, project.Sequence.FrameRate);
        Assert.Equal([(1d, 3.5d), (3.5d, 4.5d)], back.Select(c => (c.Start, c.End)));
        Assert.Equal("첫째", back[0].Text);
    }

    [Fact]
    public void No_captions_file_or_a_broken_one_gives_none()
    {
        var video = Make.File("quiet.mp4");
        Assert.Null(ProjectFactory.CaptionsBeside(video));
        File.WriteAllText(CaptionFile.PathFor(video), "{ not json");
        Assert.Null(ProjectFactory.CaptionsBeside(video));
        // The old format was a bare array of captions.
        File.WriteAllText(CaptionFile.PathFor(video), """[{"Text":"옛","Start":0,"End":1}]""");
        Assert.Equal("옛", Assert.Single(ProjectFactory.CaptionsBeside(video)!.Captions).Text);
    }
}
