namespace EVRARO.Editing.Tests;

/// <summary>Projects as the editor builds them: from a probed file beside the test.</summary>
internal static class Make
{
    public static SourceProbe Probe(double seconds = 10, bool video = true, bool audio = true) => new()
    {
        Duration = seconds, HasVideo = video, HasAudio = audio,
        Width = video ? 1920 : 0, Height = video ? 1080 : 0, FrameRate = new FrameRate(30, 1),
        Codec = "h264", SampleRate = 48000, Channels = 2,
    };

    public static string Folder() => Directory.CreateTempSubdirectory("editing-").FullName;

    public static string File(string name, int bytes = 16, string? folder = null)
    {
        var path = Path.Combine(folder ?? Folder(), name);
        System.IO.File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }

    /// <summary>V1, A1 and T1, with one 300-frame clip of a 10 s source on V1 and A1, linked.</summary>
    public static Project Project(double seconds = 10) => ProjectFactory.FromVideo(File("clip.mp4"), Probe(seconds), null, null);

    public static MediaSource Source(string name = "other.mp4", double seconds = 4, bool video = true, bool audio = true)
        => ProjectFactory.SourceFrom(File(name), Probe(seconds, video, audio));

    public static Project Apply(this Project project, EditCommand command)
    {
        var result = command.Apply(project);
        Assert.False(result.Refused, result.Refusal);
        return result.Project;
    }

    public static string Refusal(this Project project, EditCommand command)
    {
        var result = command.Apply(project);
        Assert.True(result.Refused);
        Assert.Same(project, result.Project);
        return result.Refusal!;
    }

    public static Track Track(this Project project, TrackKind kind, int index = 0) => ProjectQueries.TrackAt(project, kind, index)!;

    public static T Clip<T>(this Project project, TrackKind kind, int index = 0, int track = 0) where T : Clip
        => (T)project.Track(kind, track).Clips[index];
}
