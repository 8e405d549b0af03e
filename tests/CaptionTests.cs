/*
 * Tests caption commands and the CaptionPlacing helpers on the subtitle track, and in MarkTests
 * the marks, loop range, output region and batch commands. Every test starts from the shared Start
 * project, and later checks still read Start after other edits, so they rely on Apply leaving it
 * unchanged. Refusal gives the text of a refused command, and tests match a fragment of it. Many
 * commands clamp or move their input instead of refusing it, and the assertions pin down the
 * adjusted numbers.
 */
namespace EVRARO.Editing.Tests;

public class CaptionTests
{
    static readonly Project Start = Make.Project();
    static readonly string T1 = Start.Track(TrackKind.Subtitle).Id;
    static readonly CaptionLook Look = new() { X = 960, Y = 900, Size = 60 };
    static CaptionClip C(Project p, int i = 0) => p.Clip<CaptionClip>(TrackKind.Subtitle, i);

    [Fact]
    public void AddCaption_moves_into_the_next_free_gap()
    {
        var one = Start.Apply(new AddCaption(T1, 30, 60, "하나", Look));
        // This asks for 50..110, which overlaps 30..90, so the caption lands at 90..150 and keeps
        // its length of 60. Size 1000 comes back as 400, and "red" comes back as "#FFFFFF".
        var two = one.Apply(new AddCaption(T1, 50, 60, "둘", Look with { Size = 1000, Color = "red" }));

        Assert.Equal([(30L, 90L), (90L, 150L)], two.Track(TrackKind.Subtitle).Clips.Select(c => (c.Start, c.End)));
        Assert.Equal((400d, "#FFFFFF"), (C(two, 1).Look.Size, C(two, 1).Look.Color));
        Assert.Empty(ProjectRules.Validate(two));
        // A caption on the video track is refused, and so is a caption 0 frames long.
        Assert.Contains("자막 트랙", Start.Refusal(new AddCaption(Start.Track(TrackKind.Video).Id, 0, 10, "x", Look)));
        Assert.Contains("1 프레임", Start.Refusal(new AddCaption(T1, 0, 0, "x", Look)));
    }

    [Fact]
    public void Caption_text_look_timing_font_and_delete()
    {
        var project = Start.Apply(new AddCaption(T1, 30, 60, "하나", Look)).Apply(new AddCaption(T1, 200, 30, "둘", Look));
        var id = C(project).Id;

        Assert.Equal("고침", C(project.Apply(new SetCaptionText(id, "고침"))).Text);
        // 600 characters are cut to 500.
        Assert.Equal(new string('가', 500), C(project.Apply(new SetCaptionText(id, new string('가', 600)))).Text);
        Assert.True(C(project.Apply(new SetCaptionLook(id, Look with { Bold = true }))).Look.Bold);
        // An opacity of 150 is stored as 100.
        var edited = C(project.Apply(new EditCaption(id, "둘 다", Look with { Opacity = 150 })));
        Assert.Equal(("둘 다", 100d), (edited.Text, edited.Look.Opacity));

        // A move keeps the length inside the room before the next caption; a trim stops at it.
        var slid = C(project.Apply(new SetCaptionTiming(id, 190, 60)));
        // Start 190 with length 60 would end at 250, past the caption at 200, so the start is
        // pulled back to 140.
        Assert.Equal((140L, 200L), (slid.Start, slid.End));
        var trimmed = C(project.Apply(new SetCaptionTiming(id, 30, 400)));
        // Length 400 from 30 stops at the next caption's start, 200.
        Assert.Equal((30L, 200L), (trimmed.Start, trimmed.End));

        Assert.Equal("Noto Sans", project.Apply(new SetCaptionFont("  Noto Sans ")).CaptionFont);
        // A blank name after "Noto" gives the default font instead of keeping "Noto".
        Assert.Equal("Malgun Gothic", project.Apply(new SetCaptionFont("Noto")).Apply(new SetCaptionFont(" ")).CaptionFont);
        Assert.Contains("너무 깁니다", project.Refusal(new SetCaptionFont(new string('x', 65))));

        var deleted = project.Apply(new DeleteCaption(id));
        Assert.Equal("둘", Assert.Single(deleted.Track(TrackKind.Subtitle).Clips.Cast<CaptionClip>()).Text);
        Assert.Contains("지울 자막", project.Refusal(new DeleteCaption(Start.Clip<VideoClip>(TrackKind.Video).Id)));
    }

    [Fact]
    public void ReplaceCaptions_sorts_pushes_overlaps_and_keeps_known_ids()
    {
        var project = Start.Apply(new AddCaption(T1, 30, 60, "하나", Look));
        var kept = C(project).Id;

        // The input is unsorted. It holds an id with no matching caption, the existing id at -5,
        // and a clip of length 0.
        var replaced = project.Apply(new ReplaceCaptions(T1,
        [
            new CaptionClip { Id = "unknown", Start = 100, Length = 50, Text = "셋" },
            new CaptionClip { Id = kept, Start = -5, Length = 120, Text = "하나" },
            new CaptionClip { Start = 10, Length = 0, Text = "빈" },
        ]));

        var clips = replaced.Track(TrackKind.Subtitle).Clips.Cast<CaptionClip>().ToList();
        // The clip of length 0 is dropped. The clip at -5 moves to 0 and keeps its 120 frames. The
        // clip at 100 overlaps it, so it is pushed to 120..170.
        Assert.Equal([(0L, 120L), (120L, 170L)], clips.Select(c => (c.Start, c.End)));
        Assert.Equal(kept, clips[0].Id);
        Assert.NotEqual("unknown", clips[1].Id);
        Assert.Empty(ProjectRules.Validate(replaced));
    }

    [Fact]
    public void CaptionPlacing_finds_a_look_a_slot_a_nudge_and_the_room()
    {
        var project = Start.Apply(new AddCaption(T1, 30, 60, "하나", Look with { Color = "#FF0000", Align = CaptionAlign.Left }))
            .Apply(new AddCaption(T1, 200, 30, "둘", Look));
        var clips = project.Track(TrackKind.Subtitle).Clips;

        var look = CaptionPlacing.NewLook(clips, 100, 1920, 1080, 2);
        // At frame 100 the new look takes its colour and alignment from the red caption before it.
        // X is half of 1920 and Y is 0.84 of 1080.
        Assert.Equal((960d, 1080 * 0.84, 136d, "#FF0000", CaptionAlign.Left), (look.X, look.Y, look.Size, look.Color, look.Align));

        // Frame 40 lies inside 30..90, so the slot starts at 90, and 90 frames fit before 200.
        // Frame 210 lies inside 200..230, so that slot starts at 230.
        Assert.Equal((90L, 90L), CaptionPlacing.Slot(clips, 40, 1000, 90, 3));
        Assert.Equal((230L, 90L), CaptionPlacing.Slot(clips, 210, 1000, 90, 3));
        Assert.Equal((0L, 200L), CaptionPlacing.Room(clips, clips[0]));
        // A nudge of 500 stops with the end at 200 and the length still 60. With the flag set, the
        // start stays and the length grows to 170. A nudge of -100 stops at 0, and a nudge of 0
        // returns null.
        Assert.Equal((140L, 60L), CaptionPlacing.Nudge(clips, clips[0], 500, false, 1000, 1));
        Assert.Equal((30L, 170L), CaptionPlacing.Nudge(clips, clips[0], 500, true, 1000, 1));
        Assert.Equal((0L, 60L), CaptionPlacing.Nudge(clips, clips[0], -100, false, 1000, 1));
        Assert.Null(CaptionPlacing.Nudge(clips, clips[1], 0, false, 1000, 1));
    }
}

public class MarkTests
{
    static readonly Project Start = Make.Project();

    [Fact]
    public void Marks_loop_and_output_region_are_set_cleaned_or_refused()
    {
        // An In of -5 is clamped to 0, and an Out equal to In is refused.
        var marked = Start.Apply(new SetMarks(-5, 100));
        Assert.Equal(((long?)0, (long?)100), (marked.Marks.In, marked.Marks.Out));
        Assert.Equal((0L, 100L), ProjectQueries.MarkedRange(marked));
        Assert.Contains("구간 끝", Start.Refusal(new SetMarks(100, 100)));

        var looped = marked.Apply(new SetLoopRange(20, 40));
        Assert.Equal((20L, 40L), ProjectQueries.PlayRange(looped));
        Assert.Equal((long?)100, looped.Marks.Out);
        Assert.Contains("선택 범위", Start.Refusal(new SetLoopRange(40, 20)));

        // The region is clipped to the 1920-pixel width, so x 1800 leaves a width of 120, and y is
        // raised to 0. A region left only 1 pixel wide at 1919 is refused.
        var cropped = Start.Apply(new SetOutputRegion(new PixelRect(1800, -10, 400, 500)));
        Assert.Equal(new PixelRect(1800, 0, 120, 500), cropped.Output.Region);
        Assert.Null(cropped.Apply(new SetOutputRegion(null)).Output.Region);
        Assert.Contains("너무 작거나", Start.Refusal(new SetOutputRegion(new PixelRect(1919, 0, 100, 100))));
    }

    [Fact]
    public void BatchCommand_applies_in_turn_and_is_refused_as_a_whole()
    {
        var video = Start.Clip<VideoClip>(TrackKind.Video).Id;
        var batch = new BatchCommand("여럿", [new SetMarks(10, 20), new SplitClips([video], 100)]);

        var done = Start.Apply(batch);
        Assert.Equal((long?)10, done.Marks.In);
        Assert.Equal(2, done.Track(TrackKind.Video).Clips.Length);

        // The split at 900 is refused, so the whole batch is refused, the marks included.
        var refused = new BatchCommand("여럿", [new SetMarks(10, 20), new SplitClips([video], 900)]);
        Assert.Contains("자를 자리", Start.Refusal(refused));
    }
}
