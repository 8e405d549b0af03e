using EVRARO;
using EVRARO.Editing;

// Makes a short video, edits it, plans the save, and writes it twice: re-encoded, and cut by copying.
var folder = Directory.CreateTempSubdirectory("trim-example-").FullName;
var clip = Path.Combine(folder, "talk.mp4");
// The test pattern runs 6 seconds at 30 frames a second, with a keyframe every 30 frames, so one
// each second.
await MediaTools.RunAsync("ffmpeg", ["-v", "error", "-y", "-f", "lavfi", "-i", "testsrc2=s=640x360:r=30:d=6", "-f", "lavfi", "-i", "sine=f=330:r=48000:d=6",
    "-c:v", "libx264", "-g", "30", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", clip]);

// The probe states what the command above asked for instead of reading it from the file.
var probe = new SourceProbe
{
    Duration = 6, HasVideo = true, HasAudio = true, Width = 640, Height = 360, FrameRate = new FrameRate(30, 1),
    Codec = "h264", SampleRate = 48000, Channels = 2,
};
var project = ProjectFactory.FromVideo(clip, probe, null, null);
var video = project.Clip(TrackKind.Video, 0);

// Clip positions are frames, so 90 is the 3-second mark at this rate.
project = Edit(project, new SplitClips([video], 90));
project = Edit(project, new TrimClip(video, ClipEdge.Start, 15, Ripple: true));
// Keeps the project as it was before the fade and caption, so the second save holds only cuts.
var cut = project;
project = Edit(project, new SetFade(video, FadeEdge.In, 15));
project = Edit(project, new AddCaption(project.Tracks.First(t => t.Kind == TrackKind.Subtitle).Id, 30, 60, "Hello",
    CaptionPlacing.NewLook([], 30, project.Sequence.Width, project.Sequence.Height)));

var (from, to) = ProjectQueries.ExportRange(project, true);
var request = new ProjectExportRequest(project, from, to, Path.Combine(folder, "edited.mp4"), false, null, true, new TimecodeOptions());
var plan = SavePlanner.Plan(request);
Console.WriteLine($"route: {plan.Route} · {SavePlanner.TimeText(plan.Seconds)}");
foreach (var reason in plan.Reasons) Console.WriteLine($"  reason: {reason}");

await ClipExporter.RunAsync(request, null, CancellationToken.None);
Console.WriteLine($"wrote {request.Output} ({new FileInfo(request.Output).Length} bytes, re-encoded)");

// The copy keeps every other field of the first request, From included. Only the end moves, to the
// cut project's length.
var copy = request with { Project = cut, Output = Path.Combine(folder, "cut.mp4"), Captions = false, To = ProjectQueries.SequenceLength(cut) };
Console.WriteLine($"cut-only route: {SavePlanner.Plan(copy).Route}");
var result = await FastExport.RunAsync(copy, null, CancellationToken.None);
Console.WriteLine($"wrote {copy.Output} ({new FileInfo(copy.Output).Length} bytes, {result.Pieces} segments, {result.EncodedSeconds:0.##} s encoded, {result.CopiedSeconds:0.##} s copied)");

// A refusal is printed, and the run goes on with whatever project the result carries.
static Project Edit(Project project, EditCommand command)
{
    var result = command.Apply(project);
    Console.WriteLine($"{command.Label}: {result.Refusal ?? "done"}");
    return result.Project;
}

static class Clips
{
    /// <summary>
    /// Throws when the project has no track of this kind or the index is past its clips.
    /// </summary>
    public static string Clip(this Project project, TrackKind kind, int index)
        => project.Tracks.First(t => t.Kind == kind).Clips[index].Id;
}
