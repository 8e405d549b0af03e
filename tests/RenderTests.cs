/*
 * Renders real scenes through RenderCompiler and ffmpeg and checks the decoded output: frame size,
 * rate, frame and sample counts, and colours sampled at known spots. Render runs a job's own
 * arguments into an uncompressed NUT file, which Media helpers read back as raw RGB and float
 * samples. Other tests compare keyframe expressions with AnimatedValue.Evaluate frame by frame,
 * and check keyframe windows and number formatting. They also check where hardware decoding goes
 * among the input arguments, and the switch to a graph script past the inline length limit.
 */
using System.Collections.Immutable;
using System.Globalization;

namespace EVRARO.Editing.Tests;

public class RenderTests
{
    /// <summary>
    /// 60 frames at 320×240: V1 a grey clip faded in, then rotating and fading out under keys; V2 a red still at half
    /// size moved to the top right, then a clip whose file is gone; A1 the tone faded in and turned down; a green caption.
    /// </summary>
    static async Task<Project> Scene()
    {
        var folder = Make.Folder();
        var project = ProjectFactory.FromVideo(await Media.Clip(folder), Media.ClipProbe(), null, null);
        var video = project.Clip<VideoClip>(TrackKind.Video).Id;
        var audio = project.Clip<AudioClip>(TrackKind.Audio).Id;
        project = project.Apply(new SplitClips([video], 30));
        var rear = project.Clip<VideoClip>(TrackKind.Video, 1).Id;
        project = project.Apply(new SetFade(video, FadeEdge.In, 10))
            .Apply(new SetFade(audio, FadeEdge.In, 15))
            .Apply(new SetVolume(audio, -6))
            .Apply(new SetKeyframing(rear, TransformProperty.Rotation, true, 0))
            .Apply(new SetTransformValue(rear, TransformProperty.Rotation, 45, 20))
            .Apply(new SetKeyframing(rear, TransformProperty.Opacity, true, 0))
            .Apply(new SetTransformValue(rear, TransformProperty.Opacity, 0.2, 30))
            .Apply(new AddTrack(TrackKind.Video));
        var v2 = project.Track(TrackKind.Video, 1).Id;
        // The still gets a 160×120 probe with no audio, and its source is marked Still.
        var still = ProjectFactory.SourceFrom(await Media.Still(folder), Make.Probe(ProjectRules.RepeatSeconds, audio: false) with { Width = 160, Height = 120 }) with { Still = true };
        project = project.Apply(new PlaceClip(still, v2, 0, Length: 45));
        var stillClip = project.Clip<VideoClip>(TrackKind.Video, 0, track: 1).Id;
        project = project.Apply(new SetTransformValue(stillClip, TransformProperty.Zoom, 0.5))
            .Apply(new SetTransformValue(stillClip, TransformProperty.PositionX, 80))
            .Apply(new SetTransformValue(stillClip, TransformProperty.PositionY, 60));
        // A real one-second clip is made and then its file is deleted, so the placed clip draws on
        // a missing source.
        var gone = ProjectFactory.SourceFrom(await Media.Clip(folder, "gone.mp4", 1), Media.ClipProbe(1));
        File.Delete(gone.ResolvedPath);
        project = project.Apply(new PlaceClip(gone, v2, 45, Length: 15, WithLinkedAudio: false));
        // Every source whose file is gone gets an empty ResolvedPath, which the queries treat as
        // offline.
        project = project with { Sources = [.. project.Sources.Select(s => File.Exists(s.ResolvedPath) ? s : s with { ResolvedPath = "" })] };
        return project.Apply(new AddCaption(project.Track(TrackKind.Subtitle).Id, 0, 60, "MMMM",
            new CaptionLook { X = 160, Y = 200, Size = 40, Color = "#00FF00", OutlineWidth = 0, Bold = true }));
    }

    /// <summary>Runs the job's own arguments into a lossless file.</summary>
    static async Task<string> Render(FfmpegJob job)
    {
        var folder = Make.Folder();
        var output = Path.Combine(folder, "out.nut");
        // A graph longer than InlineGraphLimit goes through a script file instead of the command
        // line.
        var graph = job.FilterGraph.Length > FfmpegJob.InlineGraphLimit ? job.GraphArguments(Path.Combine(folder, "graph.txt")) : job.GraphArguments();
        // Raw video and float PCM add no compression loss, so the sampled colours come from the
        // graph alone.
        await Media.Run([.. graph, "-c:v", "rawvideo", "-pix_fmt", "yuv420p", "-c:a", "pcm_f32le", "-f", "nut", output]);
        // The job's temporary files are removed once ffmpeg is done.
        foreach (var temp in job.TempFiles) File.Delete(temp);
        return output;
    }

    [Fact]
    public async Task Export_renders_every_layer_at_the_requested_size()
    {
        var project = await Scene();
        var request = new RenderRequest(project, 0, 60, RenderPurpose.Export, 320, 240, Burn: new BurnOptions());

        var output = await Render(RenderCompiler.Instance.Compile(request));

        // The export keeps 30 fps at the size asked for.
        Assert.Equal((320, 240, 30d), await Media.VideoStream(output));
        var rgb = await Media.Rgb(output);
        // That is 60 frames of 320×240 RGB, three bytes per pixel.
        Assert.Equal(60 * 320 * 240 * 3, rgb.Length);
        // That is two seconds at 48000, in two channels.
        Assert.Equal(96000 * 2, (await Media.Samples(output)).Length);
        // After the canvas size, Pixel takes the frame, then x and y.
        Media.Near((0, 0, 0), Media.Pixel(rgb, 320, 240, 0, 20, 60));          // faded in from black
        Media.Near((128, 128, 128), Media.Pixel(rgb, 320, 240, 20, 20, 60));   // the grey clip
        Media.Near((255, 0, 0), Media.Pixel(rgb, 320, 240, 20, 300, 20), 20);  // the still, top right
        Media.Near((128, 128, 128), Media.Pixel(rgb, 320, 240, 20, 100, 60));  // ... and only there
        Media.Near((0x5A, 0x10, 0x10), Media.Pixel(rgb, 320, 240, 50, 20, 20)); // the offline stand-in
        // Counting strongly green pixels in frame 20 finds the caption.
        var green = Enumerable.Range(0, 320 * 240).Count(i => Media.Pixel(rgb, 320, 240, 20, i % 320, i / 320) is var (r, g, b) && g > 200 && r < 80 && b < 80);
        Assert.InRange(green, 500, 20000);                                     // the caption
    }

    [Fact]
    public async Task Preview_renders_the_same_range_on_a_smaller_canvas_without_burning()
    {
        var project = await Scene();

        // This previews frames 10–50 at half size, with no Burn options.
        var job = RenderCompiler.Instance.Compile(new RenderRequest(project, 10, 50, RenderPurpose.Preview, 160, 120));
        var output = await Render(job);

        // 40 frames and 40 × 1600 = 64000 samples.
        Assert.Equal((160, 120, 40L, 64000L), (job.Width, job.Height, job.Frames, job.Samples));
        Assert.Equal((160, 120, 30d), await Media.VideoStream(output));
        var rgb = await Media.Rgb(output);
        Assert.Equal(40 * 160 * 120 * 3, rgb.Length);
        Assert.Equal(64000 * 2, (await Media.Samples(output)).Length);
        // Frame 0 of this output is timeline frame 10. The still sits top right, at half the
        // export coordinates.
        Media.Near((255, 0, 0), Media.Pixel(rgb, 160, 120, 0, 150, 10), 20);
        Media.Near((128, 128, 128), Media.Pixel(rgb, 160, 120, 0, 10, 100));
    }

    [Fact]
    public async Task Keyframe_expressions_equal_Evaluate_at_every_frame_for_each_ease()
    {
        var value = new AnimatedValue
        {
            Keys =
            [
                new Keyframe { At = 5, Value = 1, Ease = Ease.Linear },
                new Keyframe { At = 15, Value = -2, Ease = Ease.Smooth },
                new Keyframe { At = 30, Value = 4, Ease = Ease.Hold },
                new Keyframe { At = 40, Value = 0.5 },
            ],
        };
        // FromCount builds the frame from the sample counter n, which the run below keeps equal to
        // the frame.
        var expression = KeyframeExpression.Build(value.Keys, KeyframeExpression.FromCount("n", 0, 0));
        // aevalsrc writes the expression's values here as raw f64le: 30 a second for 2 seconds
        // gives 60 values of 8 bytes.
        var raw = Path.Combine(Make.Folder(), "values.f64");

        // One sample per frame, so the sample number n is the frame.
        await Media.Run("-f", "lavfi", "-i", $"aevalsrc=exprs={FilterGraph.Expr(expression)}:s=30:d=2", "-f", "f64le", "-c:a", "pcm_f64le", raw);

        var bytes = File.ReadAllBytes(raw);
        Assert.Equal(60 * 8, bytes.Length);
        // Frames 0–59 run from before the first key to after the last, and each must match
        // Evaluate to 9 decimal places.
        for (var frame = 0; frame < 60; frame++)
            Assert.Equal(value.Evaluate(frame), BitConverter.ToDouble(bytes, frame * 8), 9);
    }

    [Fact]
    public void Keyframe_windows_keep_only_what_shapes_them()
    {
        var value = new AnimatedValue { Keys = [new Keyframe { At = 0, Value = 1 }, new Keyframe { At = 10, Value = 1 }, new Keyframe { At = 20, Value = 3 }, new Keyframe { At = 30, Value = 3 }] };

        // Only keys 10 and 20 bound the window 12–18; the outer keys cannot shape it.
        Assert.Equal([10L, 20L], KeyframeExpression.Relevant(value.Keys, 12, 18).Select(k => k.At));
        // Frames 0 to 10 are all 1, so a window ending at 11 is constant. One frame more takes in
        // 11, which is already rising towards 3.
        Assert.Equal((false, 1d), KeyframeExpression.Over(value, 0, 11) is var (a, c, _) ? (a, c) : default);
        Assert.True(KeyframeExpression.Over(value, 0, 12).Animated);
        // From 25 on the value holds at 3.
        Assert.Equal((false, 3d), KeyframeExpression.Over(value, 25, 40) is var (a2, c2, _) ? (a2, c2) : default);
        // Numbers are written out without exponent notation.
        Assert.Equal("1000000", FilterGraph.Number(1e6));
        Assert.Equal("0.0000001", FilterGraph.Number(1e-7));
        // Expr quotes the expression and escapes the colon.
        Assert.Equal(@"'st(0\:1)'", FilterGraph.Expr("st(0:1)"));
    }

    [Fact]
    public void Jobs_put_hwaccel_only_before_picture_inputs_and_only_up_to_the_limit()
    {
        FfmpegInput Input(bool picture) => new("in.mp4", 1.5m, 2, Picture: picture);
        var job = new FfmpegJob([Input(true), Input(false), Input(true)], "[0:v]null[vout]", "vout", null, []) { HardwareDecode = true };

        string[] picture = ["-hwaccel", "d3d11va", "-ss", "1.5", "-t", "2", "-i", "in.mp4"];
        // Timestamps are copied once. Each picture input gets -hwaccel d3d11va before its seek,
        // length and path, and the sound input gets the same without it.
        Assert.Equal(["-copyts", "-start_at_zero", .. picture, .. picture[2..], .. picture], job.InputArguments());

        // One picture input past MaxHardwareInputs turns hardware decoding off for all of them.
        var many = job with { Inputs = [.. Enumerable.Repeat(Input(true), FfmpegJob.MaxHardwareInputs + 1)] };
        Assert.DoesNotContain("-hwaccel", many.InputArguments());
        Assert.DoesNotContain("-hwaccel", job.WithoutHardware().InputArguments());
    }

    [Fact]
    public async Task A_graph_past_the_inline_limit_goes_through_a_script_and_runs()
    {
        var project = Make.Project();
        var folder = Make.Folder();
        var source = ProjectFactory.SourceFrom(await Media.Clip(folder), Media.ClipProbe());
        project = project with { Sources = [source with { Id = project.Sources[0].Id }], Sequence = project.Sequence with { Width = 320, Height = 240 } };
        var video = project.Clip<VideoClip>(TrackKind.Video).Id;
        project = project.Apply(new SetKeyframing(video, TransformProperty.Rotation, true, 0));
        // Rotation alternating between 0 and 30 on every frame makes 60 keys, enough to push the
        // graph past the inline limit.
        for (var frame = 1; frame < 60; frame++)
            project = project.Apply(new SetTransformValue(video, TransformProperty.Rotation, frame % 2 * 30, frame));

        var job = RenderCompiler.Instance.Compile(new RenderRequest(project, 0, 60, RenderPurpose.Export, 320, 240, Audio: false));

        Assert.True(job.FilterGraph.Length > FfmpegJob.InlineGraphLimit);
        // The script route still renders all 60 frames.
        var rgb = await Media.Rgb(await Render(job));
        Assert.Equal(60 * 320 * 240 * 3, rgb.Length);
    }
}
