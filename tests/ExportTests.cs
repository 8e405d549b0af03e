namespace EVRARO.Editing.Tests;

public class ExportTests
{
    static readonly TimecodeOptions NoTimecode = new();

    sealed class Recorder(Action? watch = null) : IProgress<double>
    {
        public readonly List<double> Values = [];
        /// <summary>
        /// Progress may be reported from another thread, so adds go under the lock.
        /// </summary>
        public void Report(double value) { lock (Values) Values.Add(value); watch?.Invoke(); }
    }

    /// <summary>A 4 s H.264 clip with linked sound, keyframes every half second, opened as a project.</summary>
    static async Task<(Project Project, string Folder)> Opened()
    {
        var folder = Make.Folder();
        return (ProjectFactory.FromVideo(await Media.Clip(folder, seconds: 4), Media.ClipProbe(4), null, null), folder);
    }

    /// <summary>Frames [20, 50) and [80, 110) of the source, cut mid-GOP, one after the other.</summary>
    static Project CutOnly(Project project)
    {
        var video = project.Clip<VideoClip>(TrackKind.Video).Id;
        // The start moves to 20 with ripple, giving [0, 280) at In 20. The split at 30 ends the
        // first piece at source frame 50.
        project = project.Apply(new TrimClip(video, ClipEdge.Start, 20, Ripple: true)).Apply(new SplitClips([video], 30));
        var middle = project.Clip<VideoClip>(TrackKind.Video, 1).Id;
        project = project.Apply(new SplitClips([middle], 60));
        // Deleting [30, 60) pulls the third piece back to 30. Its end at 60 leaves source frames
        // [80, 110).
        return project.Apply(new DeleteClips([middle], Ripple: true))
            .Apply(new TrimClip(project.Clip<VideoClip>(TrackKind.Video, 2).Id, ClipEdge.End, 60, Ripple: true));
    }

    static ProjectExportRequest Request(Project project, string output, bool captions = false) =>
        new(project, 0, ProjectQueries.SequenceLength(project), output, false, null, captions, NoTimecode);

    [Fact]
    public async Task Full_export_renders_crop_scale_captions_and_subtitle_streams()
    {
        var (project, folder) = await Opened();
        var video = project.Clip<VideoClip>(TrackKind.Video).Id;
        project = project.Apply(new SplitClips([video], 60)).Apply(new TrimClip(video, ClipEdge.Start, 10))
            .Apply(new SetTransformValue(video, TransformProperty.Zoom, 1.5)).Apply(new SetFade(video, FadeEdge.In, 10))
            .Apply(new AddCaption(project.Track(TrackKind.Subtitle).Id, 20, 30, "MMMM", new CaptionLook { X = 160, Y = 120, Size = 40, Color = "#00FF00" }));
        // The apostrophe in the folder name has to survive quoting in the ffmpeg arguments.
        var saved = Directory.CreateDirectory(Path.Combine(folder, "it's mine")).FullName;
        var output = Path.Combine(saved, "full.mp4");
        // Frames 10 to 100 give 90 frames. The 200×120 crop at 50% scale gives 100×60.
        var request = new ProjectExportRequest(project, 10, 100, output, false, new PixelRect(0, 0, 200, 120), true, NoTimecode, new ExportFormat(Scale: 50)) { CaptionTrack = true };
        var reported = new Recorder();

        await ClipExporter.RunAsync(request, reported, CancellationToken.None);

        Assert.Equal((100, 60, 30d), await Media.VideoStream(output));
        Assert.Equal(90 * 100 * 60 * 3, (await Media.Rgb(output)).Length);
        var streams = await MediaTools.RunAsync("ffprobe", ["-v", "error", "-show_entries", "stream=codec_name", "-of", "csv=p=0", output]);
        Assert.Equal(["h264", "aac", "mov_text"], streams.Split('\n', StringSplitOptions.RemoveEmptyEntries));
        var named = await MediaTools.RunAsync("ffprobe", ["-v", "error", "-select_streams", "s", "-show_entries", "stream_tags=handler_name", "-of", "csv=p=0", output]);
        Assert.Equal(project.Track(TrackKind.Subtitle).Name, named.Trim());
        // 90 frames of 1600 samples each, give or take one 1024-sample AAC frame.
        Assert.InRange((await Media.Samples(output)).Length / 2, 90 * 1600 - 1024, 90 * 1600 + 1024);
        var rgb = await Media.Rgb(output);
        int Green(int frame) => Enumerable.Range(0, 100 * 60).Count(i => Media.Pixel(rgb, 100, 60, frame, i % 100, i / 100) is var (r, g, b) && g > 150 && r < 100 && b < 100);
        // Output frame 25 is sequence frame 35, under the caption at [20, 50). Frame 60 is
        // sequence frame 70, past it.
        Assert.True(Green(25) > 20);
        Assert.Equal(0, Green(60));
        // No partial or hidden work files are left beside the output.
        Assert.Empty(Directory.GetFiles(saved, "*partial*"));
        Assert.Empty(Directory.GetFiles(saved, ".*"));
        Assert.Equal(1, reported.Values.Max());

        // Muted, uncropped, as a MOV that holds its name while written, with a red timecode at the bottom.
        var muted = ExportFlow.NextTrimPath("/in/muted.mov", saved, extension: ".mov");
        var next = new List<string>();
        var timecode = new TimecodeOptions(true, TimecodeFont.Custom, "Bob's Font", Size: 200, Place: TimecodePlace.Bottom, Color: "#FF0000");
        await ClipExporter.RunAsync(request with { Output = muted, Mute = true, CaptionTrack = false, Crop = null, Captions = false, Timecode = timecode, Format = new ExportFormat() },
            new Recorder(() => next.Add(ExportFlow.NextTrimPath("/in/muted.mov", saved, extension: ".mov"))), CancellationToken.None);
        Assert.NotEmpty(next);
        // While the file is written, its name is taken, so the next free name never equals it.
        Assert.DoesNotContain(muted, next);
        Assert.Equal("h264", (await MediaTools.RunAsync("ffprobe", ["-v", "error", "-show_entries", "stream=codec_name", "-of", "csv=p=0", muted])).Trim());
        var stamped = await Media.Rgb(muted);
        int Red(int top, int bottom) => Enumerable.Range(top * 320, (bottom - top) * 320).Count(i => Media.Pixel(stamped, 320, 240, 40, i % 320, i / 320) is var (r, g, b) && r > g + 60 && r > b + 60);
        // The timecode is drawn in the bottom rows, and none of it reaches the top half.
        Assert.True(Red(200, 240) > 50);
        Assert.Equal(0, Red(0, 120));
    }

    [Fact]
    public async Task Full_export_refuses_offline_sources_and_a_cancel_leaves_no_file()
    {
        var (project, folder) = await Opened();
        var gone = project with { Sources = [project.Sources[0] with { ResolvedPath = "" }] };
        var output = Path.Combine(folder, "never.mp4");

        // The error lists the one offline source and names its file.
        var offline = await Assert.ThrowsAsync<OfflineSourcesException>(() => ClipExporter.RunAsync(Request(gone, output), null, CancellationToken.None));
        Assert.Equal(project.Sources[0].Id, Assert.Single(offline.Sources).Id);
        Assert.Contains("clip.mp4", offline.Message);

        using var cancel = new CancellationTokenSource(300);
        // The rotation and the 3840×2160 size keep the render running past the 300 ms cancel.
        var big = project.Apply(new SetTransformValue(project.Clip<VideoClip>(TrackKind.Video).Id, TransformProperty.Rotation, 5));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ClipExporter.RunAsync(Request(big, output) with
        {
            Project = big with { Sequence = big.Sequence with { Width = 3840, Height = 2160 } },
        }, null, cancel.Token));
        // The cancelled export leaves no file behind.
        Assert.Empty(Directory.GetFiles(folder, "never*"));
    }

    [Fact]
    public async Task Copy_export_copies_between_keyframes_and_encodes_only_the_edges()
    {
        var (opened, folder) = await Opened();
        var project = CutOnly(opened);
        var output = Path.Combine(folder, "copy.mp4");
        // An empty list means nothing forces a full encode.
        Assert.Empty(FastExport.Reasons(Request(project, output)));

        var result = await FastExport.RunAsync(Request(project, output), null, CancellationToken.None);

        // 60 frames: 30 from each of the two pieces.
        Assert.Equal(60 * 320 * 240 * 3, (await Media.Rgb(output)).Length);
        Assert.Equal("", await Media.Run("-i", output, "-f", "null", "-"));
        Assert.InRange((await Media.Samples(output)).Length / 2, 60 * 1600 - 1024, 60 * 1600 + 1024);
        // Each piece starts 10 frames before a keyframe and ends 5 frames after one; the 15 between are copied.
        Assert.Equal(1, result.EncodedSeconds, 3);
        Assert.Equal(1, result.CopiedSeconds, 3);
        // Both pieces encode both edges.
        Assert.Equal([2, 2], FastExport.PieceCuts(Request(project, output)).Select(c => c.Sides));

        // Snapping the cuts to keyframes leaves nothing to encode.
        var snapped = await FastExport.RunAsync(Request(project, Path.Combine(folder, "snap.mp4")) with { SnapCuts = true }, null, CancellationToken.None);
        Assert.Equal(0, snapped.EncodedSeconds);
        Assert.Equal(2, snapped.Pieces);

        // AV1 edges go to libsvtav1, which takes none of NVENC's options.
        var av1 = ProjectFactory.FromVideo(await Media.Clip(folder, "av1.mkv", 4, codec: "libsvtav1"), Media.ClipProbe(4) with { Codec = "av1" }, null, null);
        var cut = await FastExport.RunAsync(Request(CutOnly(av1), Path.Combine(folder, "av1.mp4")), null, CancellationToken.None);
        Assert.Equal("libsvtav1", cut.Encoder);
        Assert.Equal(60 * 320 * 240 * 3, (await Media.Rgb(Path.Combine(folder, "av1.mp4"))).Length);
    }

    [Fact]
    public async Task Partial_burn_encodes_only_the_spans_under_captions()
    {
        var (opened, folder) = await Opened();
        var project = opened.Apply(new AddCaption(opened.Track(TrackKind.Subtitle).Id, 35, 10, @"MM\nMM", new CaptionLook { X = 160, Y = 120, Size = 60, Color = "#00FF00" }));
        var output = Path.Combine(folder, "part.mp4");
        var request = Request(project, output, captions: true) with { PartialBurn = true };
        Assert.Equal(["자막을 영상에 굽기"], FastExport.Reasons(request));
        Assert.True(FastExport.CanBurnPart(request));
        // Without PartialBurn, burning captions is refused rather than routed elsewhere.
        await Assert.ThrowsAsync<FastExportRefusedException>(() => FastExport.RunAsync(request with { PartialBurn = false }, null, CancellationToken.None));

        var result = await FastExport.RunAsync(request, null, CancellationToken.None);

        Assert.Equal(0.5, result.EncodedSeconds, 3);                // [30, 45) widened to the keyframes at 30 and 45
        var rgb = await Media.Rgb(output);
        Assert.Equal(120 * 320 * 240 * 3, rgb.Length);
        bool IsGreen(int frame, int x, int y) => Media.Pixel(rgb, 320, 240, frame, x, y) is var (r, g, b) && g > 150 && r < 100 && b < 100;
        int Green(int frame) => Enumerable.Range(0, 320 * 240).Count(i => IsGreen(frame, i % 320, i / 320));
        Assert.True(Green(40) > 100);
        var rows = Enumerable.Range(0, 240).Where(y => Enumerable.Range(0, 320).Any(x => IsGreen(40, x, y))).ToList();
        Assert.InRange(rows[^1] - rows[0], 1, 60);                  // the backslash and n are drawn on one line
        Assert.Equal(0, Green(34));
        Assert.Equal(0, Green(45));
    }

    [Fact]
    public async Task The_planner_picks_the_route_and_offers_fixes_that_keep_their_promise()
    {
        var (opened, folder) = await Opened();
        var project = CutOnly(opened);
        var output = Path.Combine(folder, "plan.mp4");

        // Plain cuts need no encode beyond the edges, so they take the copy route.
        Assert.Equal(SaveRoute.Copy, SavePlanner.Plan(Request(project, output)).Route);

        var captioned = project.Apply(new AddCaption(project.Track(TrackKind.Subtitle).Id, 0, 10, "MMMM", new CaptionLook { X = 160, Y = 120, Size = 60, Color = "#00FF00" }));
        var plan = SavePlanner.Plan(Request(captioned, output, captions: true) with { PartialBurn = true });
        Assert.Equal((SaveRoute.Partial, "자막을 영상에 굽기"), (plan.Route, Assert.Single(plan.Reasons)));
        // Offered as a track, with PartialBurn still on: the caption lies on an encoded edge and must not be burned.
        await FastExport.RunAsync(Assert.Single(plan.Fixes, f => f.Fix == SaveFix.CaptionTrack).Request, null, CancellationToken.None);
        var rgb = await Media.Rgb(output);
        Assert.DoesNotContain(Enumerable.Range(0, 320 * 240), i => Media.Pixel(rgb, 320, 240, 4, i % 320, i / 320) is var (r, g, b) && g > 150 && r < 100 && b < 100);

        // A zoom forces a full encode whatever else is chosen.
        var zoomed = captioned.Apply(new SetTransformValue(captioned.Clip<VideoClip>(TrackKind.Video).Id, TransformProperty.Zoom, 2));
        var full = SavePlanner.Plan(Request(zoomed, output, captions: true));
        Assert.Equal(SaveRoute.Full, full.Route);
        Assert.Equal(["자막을 영상에 굽기", "효과가 걸린 클립"], full.Reasons.AsEnumerable());

        var timecode = SavePlanner.Plan(Request(project, output) with { Timecode = new TimecodeOptions(true) });
        Assert.Equal((SaveRoute.Full, "타임코드 넣기"), (timecode.Route, Assert.Single(timecode.Reasons)));
        var removed = Assert.Single(timecode.Fixes);
        // Without the timecode, nothing blocks copying.
        Assert.Equal((SaveFix.RemoveTimecode, SaveRoute.Copy), (removed.Fix, SavePlanner.Plan(removed.Request).Route));

        var burning = SavePlanner.Plan(Request(captioned, output, captions: true));
        var asTrack = Assert.Single(burning.Fixes, f => f.Fix == SaveFix.CaptionTrack);
        Assert.Equal(SaveRoute.Copy, asTrack.Route);
        Assert.Equal(SaveRoute.Copy, SavePlanner.Plan(asTrack.Request).Route);
        // Each fix must either take a route ranked lower than the plan's or cut the time below
        // 90%.
        Assert.All(burning.Fixes, f => Assert.True(f.Route < burning.Route || f.Seconds < burning.Seconds * 0.9));
    }
}
