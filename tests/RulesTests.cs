/*
 * Tests that a project survives a JSON round trip, and that ProjectRules.Validate reports
 * hand-made faults that ProjectRules.Clean then repairs. Full builds one project holding every
 * clip kind, an animated transform, an effect and unknown Extra members, and both first tests
 * start from it. The later tests feed Clean raw JSON or call its single-value helpers directly,
 * checking the bounds through expected results.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EVRARO.Editing.Tests;

public class RulesTests
{
    /// <summary>Every kind of clip with fades, an effect, keys, and members this build does not know.</summary>
    static Project Full()
    {
        var project = Make.Project();
        // Ids are taken from this first project, because each Apply returns a new project value
        // rather than changing this one.
        var video = project.Clip<VideoClip>(TrackKind.Video).Id;
        project = project.Apply(new SetFade(video, FadeEdge.In, 15))
            .Apply(new SetKeyframing(video, TransformProperty.Opacity, true, 0))
            .Apply(new SetTransformValue(video, TransformProperty.Opacity, 0.5, 60))
            .Apply(new SetEase(video, TransformProperty.Opacity, 0, Ease.Smooth))
            .Apply(new SetVolume(project.Clip<AudioClip>(TrackKind.Audio).Id, -3))
            .Apply(new AddCaption(project.Track(TrackKind.Subtitle).Id, 10, 20, "자막", new CaptionLook { X = 960, Y = 900 }));
        var clip = project.Clip<VideoClip>(TrackKind.Video);
        // Clone detaches the element from the parsed document so it stays valid once that document
        // is gone.
        var extra = JsonDocument.Parse("""{"future":[1,2]}""").RootElement.Clone();
        var effect = new EffectEntry { Id = "later", Values = ImmutableSortedDictionary<string, AnimatedValue>.Empty.Add("amount", new AnimatedValue(2)) };
        return Replace(project, clip with { Effects = [effect], Extra = new() { ["note"] = extra } }) with { Extra = new() { ["plugin"] = extra } };
    }

    /// <summary>
    /// Swaps in the clip with a matching id on every track and leaves all other clips as they were.
    /// </summary>
    static Project Replace(Project project, Clip clip)
        => project with { Tracks = [.. project.Tracks.Select(t => t with { Clips = [.. t.Clips.Select(c => c.Id == clip.Id ? clip : c)] })] };

    [Fact]
    public void A_project_round_trips_through_json_unchanged()
    {
        var json = JsonSerializer.Serialize(Full());

        var read = JsonSerializer.Deserialize<Project>(json)!;

        // Serializing the result again and comparing the text shows nothing was dropped, including
        // the Extra members this build does not model.
        Assert.Equal(json, JsonSerializer.Serialize(read));
        Assert.IsType<CaptionClip>(read.Track(TrackKind.Subtitle).Clips[0]);
        var video = read.Clip<VideoClip>(TrackKind.Video);
        Assert.Equal(Ease.Smooth, video.Transform.Opacity.Keys[0].Ease);
        Assert.Equal(15, video.FadeIn!.Length);
        Assert.Equal("[1,2]", video.Extra!["note"].GetProperty("future").GetRawText());
        Assert.True(read.Extra!.ContainsKey("plugin"));
        Assert.Equal(-3, read.Clip<AudioClip>(TrackKind.Audio).VolumeDb);
        Assert.Empty(ProjectRules.Validate(read));
    }

    [Fact]
    public void Validate_reports_each_fault_of_a_hand_broken_file_and_Clean_repairs_them()
    {
        // The faults are planted in the JSON tree because typed records would not let such values
        // be built through edits.
        var node = JsonNode.Parse(JsonSerializer.Serialize(Full()))!;
        var tracks = node["Tracks"]!.AsArray();
        var video = tracks[0]!["Clips"]![0]!;
        video["Length"] = 400;                                            // past the source's end
        video["LinkId"] = "L99";                                          // its sound keeps the old link
        // A node that already has a parent cannot be added again, so the clip is copied through
        // its JSON text.
        tracks[0]!["Clips"]!.AsArray().Add(JsonNode.Parse(video.ToJsonString())!);   // the same id again, overlapping
        tracks[1]!["Clips"]![0]!["SourceId"] = "gone";                   // no such source
        tracks[2]!["Clips"]![0]!["Start"] = -4;
        node["NextId"] = 2;
        node["Marks"] = JsonNode.Parse("""{"In":50,"Out":10}""");
        node["Output"] = JsonNode.Parse("""{"Region":{"X":1900,"Y":0,"Width":100,"Height":100}}""");
        var broken = JsonSerializer.Deserialize<Project>(node.ToJsonString())!;

        var problems = ProjectRules.Validate(broken);

        // Each entry is a fragment of one expected message, one for each planted fault.
        foreach (var fault in new[] { "원본 길이를 넘습니다", "id 가 겹칩니다", "겹치거나 차례가 아닙니다", "클립의 원본이 없습니다", "0 앞에서 시작", "다음 id 번호", "구간 끝이 시작보다 앞", "크롭 영역", "링크 묶음이 맞지 않습니다" })
            Assert.Contains(problems, p => p.Contains(fault));

        var (cleaned, notices) = ProjectRules.Clean(broken);
        Assert.Empty(ProjectRules.Validate(cleaned));
        Assert.NotEmpty(notices);
        var clips = cleaned.Track(TrackKind.Video).Clips;
        // The first clip is trimmed from 400 back to the source's 300 frames, and the duplicate
        // gets a new id and is moved to follow it at 300.
        Assert.Equal([(0L, 300L), (300L, 600L)], clips.Select(c => (c.Start, c.End)));
        Assert.NotEqual(clips[0].Id, clips[1].Id);
        // The audio clip whose source is gone is removed rather than kept.
        Assert.Empty(cleaned.Track(TrackKind.Audio).Clips);
        // The region is cut to fit the frame: X 1900 keeps a width of 20, which ends at 1920.
        Assert.Equal(new PixelRect(1900, 0, 20, 100), cleaned.Output.Region);
        // Out 10 lies before In 50, so Out is cleared and In is kept.
        Assert.Equal(((long?)50, (long?)null), (cleaned.Marks.In, cleaned.Marks.Out));
    }

    [Fact]
    public void Clean_fills_missing_tracks_and_tidies_values()
    {
        // Only Sequence and CaptionFont are given, and every value in them is out of range or
        // empty.
        var bare = JsonSerializer.Deserialize<Project>("""{"Sequence":{"Width":1921,"Height":0,"FrameRate":{"Num":0,"Den":0},"SampleRate":11,"Channels":6,"ColorRange":" PC ","Encoding":{"Codec":"mpeg2","AudioKbps":100}},"CaptionFont":""}""")!;

        var (project, _) = ProjectRules.Clean(bare);

        Assert.Equal([TrackKind.Video, TrackKind.Audio, TrackKind.Subtitle], project.Tracks.Select(t => t.Kind));
        var s = project.Sequence;
        // The expected values show each bad field replaced, for example 1921 wide becomes 1920, 6
        // channels become 2, and " PC " is trimmed and lowercased.
        Assert.Equal((1920, 1080, "30", 48000, 2, "pc", "h264_nvenc", 192), (s.Width, s.Height, s.FrameRate.ToString(), s.SampleRate, s.Channels, s.ColorRange, s.Encoding.Codec, s.Encoding.AudioKbps));
        Assert.Equal("Malgun Gothic", project.CaptionFont);
        Assert.Empty(ProjectRules.Validate(project));
    }

    [Fact]
    public void Value_rules_hold_their_bounds()
    {
        // Zoom is held between 0.01 and 100, and opacity is capped at 1.
        Assert.Equal((100d, 0.01d, 1d), (ProjectRules.CleanTransformValue(TransformProperty.Zoom, 1e9)!.Value, ProjectRules.CleanTransformValue(TransformProperty.Zoom, 0)!.Value, ProjectRules.CleanTransformValue(TransformProperty.Opacity, 2)!.Value));
        // A value that is not finite yields null instead of being clamped.
        Assert.Null(ProjectRules.CleanTransformValue(TransformProperty.PositionX, double.PositiveInfinity));
        var broken = Transform.Identity.With(TransformProperty.Zoom, new AnimatedValue(2) { Keys = [new Keyframe { At = 5, Value = double.NaN }] });
        Assert.Equal(Transform.DefaultOf(TransformProperty.Zoom), ProjectRules.CleanTransform(broken).Get(TransformProperty.Zoom)!.Keys[0].Value);
        // In 30 plus out 5 exceeds the 30-frame clip, so the fade-in keeps its 30 and the fade-out
        // is dropped.
        var (fadeIn, fadeOut) = ProjectRules.FitFades(new Fade { Length = 30 }, new Fade { Length = 5 }, 30);
        Assert.Equal((30L, (Fade?)null), (fadeIn!.Length, fadeOut));
        Assert.Equal("#A0B1C2", ProjectRules.CleanColor(" a0b1c2 ", "#000000"));
        Assert.Equal("#000000", ProjectRules.CleanColor("blue", "#000000"));
        // A still image at 30 fps gets 150 frames, which is five seconds.
        Assert.Equal(150, ProjectRules.FirstLength(new MediaSource { Still = true }, new FrameRate(30, 1)));
        // A blank name is replaced by the kind and the index plus one.
        Assert.Equal("Audio 3", ProjectRules.CleanTrackName("  \n ", TrackKind.Audio, 2));
    }
}
