/*
 * Checks read-only project queries over a project holding the default pair at 0–300 and an
 * appended pair at 300–420: edit points, snapping, ranges, link groups and offline sources.
 * SourcePathTests follow a source from saving its path to finding it again after its file is
 * moved, rewritten or deleted, working on real files in fresh folders. ExportTextTests cover the
 * pure builders used when saving: timecode options, container codec mapping, next free file names,
 * SRT captions, encoder arguments and time estimates.
 */
namespace EVRARO.Editing.Tests;

public class QueryTests
{
    static readonly Project Start = Make.Project().Apply(new AppendClip(Make.Source()));

    [Fact]
    public void Edit_points_snapping_ranges_and_link_groups()
    {
        // A 10-frame caption at 500 adds the points 500 and 510.
        var project = Start.Apply(new AddCaption(Start.Track(TrackKind.Subtitle).Id, 500, 10, "끝", new CaptionLook()));

        Assert.Equal([0L, 300L, 420L, 500L, 510L], ProjectQueries.EditPoints(project).AsEnumerable());
        Assert.Equal([0L, 300L, 420L], ProjectQueries.EditPoints(project, captions: false).AsEnumerable());
        // The second argument names clips to leave out. Without the rear pair, 420 drops, while
        // 300 stays as the end of the first pair.
        Assert.Equal([0L, 300L], ProjectQueries.EditPoints(project, ProjectQueries.WithLinked(project, [project.Clip<VideoClip>(TrackKind.Video, 1).Id]), false).AsEnumerable());
        // Next and previous skip the point given: from 300 the next is 420, and from 420 the
        // previous is 300.
        Assert.Equal((420L, 300L), (ProjectQueries.NextEditPoint(project, 300)!.Value, ProjectQueries.PreviousEditPoint(project, 420)!.Value));
        // 296 is 4 frames from 300, within the tolerance of 5, so it snaps. 290 is 10 from its
        // nearest point and stays.
        Assert.Equal(300, ProjectQueries.Snap(296, ProjectQueries.EditPoints(project), 5));
        Assert.Equal(290, ProjectQueries.Snap(290, ProjectQueries.EditPoints(project), 5));
        // Both ranges reach 510, the caption's end.
        Assert.Equal((0L, 510L), ProjectQueries.ExportRange(project, true));
        Assert.Equal((0L, 510L), ProjectQueries.MarkedRange(project));

        var video = project.Clip<VideoClip>(TrackKind.Video);
        // The group lists the video clip first, then its linked audio.
        Assert.Equal([video.Id, project.Clip<AudioClip>(TrackKind.Audio).Id], ProjectQueries.LinkGroup(project, video.Id).Select(c => c.Id));
        // At 299 only the first pair is present.
        Assert.Equal(2, ProjectQueries.ClipsAt(project, 299).Length);
        // 299 to 301 crosses the edge at 300 and so meets both pairs.
        Assert.Equal(4, ProjectQueries.ClipsIn(project, 299, 301).Length);
        // The number after the leading letter is read; an all-digit id gives 0.
        Assert.Equal(12, ProjectQueries.IdNumber("c12"));
        Assert.Equal(0, ProjectQueries.IdNumber("123"));
    }

    [Fact]
    public void Offline_sources_are_those_drawn_on_that_cannot_be_reached()
    {
        // An empty ResolvedPath makes the appended source unreachable.
        var gone = Start with { Sources = Start.Sources.SetItem(1, Start.Sources[1] with { ResolvedPath = "" }) };

        Assert.Equal([gone.Sources[1].Id], ProjectQueries.OfflineSources(gone).Select(s => s.Id));
        // Source 1 is drawn on only from 300, so the range 0–300 finds nothing offline.
        Assert.Empty(ProjectQueries.OfflineSources(gone, 0, 300));
        // With every track disabled and renderedOnly set, no source counts.
        Assert.Empty(ProjectQueries.OfflineSources(gone with { Tracks = [.. gone.Tracks.Select(t => t with { Enabled = false })] }, renderedOnly: true));
        var removed = Start with { Sources = [Start.Sources[0]] };
        // A source dropped from the list while its clips remain is still reported, under the id
        // those clips use.
        Assert.Equal(Start.Sources[1].Id, Assert.Single(ProjectQueries.OfflineSources(removed)).Id);
    }
}

public class SourcePathTests
{
    [Fact]
    public void Describe_ForSave_and_Expected_address_a_file_both_ways()
    {
        var folder = Make.Folder();
        var media = Make.File("a.mp4", folder: Directory.CreateDirectory(Path.Combine(folder, "media")).FullName);

        // Describe returns the path relative to the project folder, with forward slashes, together
        // with the absolute path.
        Assert.Equal(("media/a.mp4", media), SourcePaths.Describe(media, folder));
        var source = new MediaSource { Name = "a.mp4", ResolvedPath = media };
        // ForSave stores the path relative to the second argument, the media folder here, so it
        // reads just a.mp4.
        var saved = SourcePaths.ForSave(source, Path.Combine(folder, "media"), folder);
        Assert.Equal(("a.mp4", media), (saved.Path, saved.AbsolutePath));
        // When the stored absolute path does not exist, Expected rebuilds it from the base folder
        // and the relative path.
        Assert.Equal(media, SourcePaths.Expected(saved with { AbsolutePath = "/nowhere/a.mp4" }, Path.Combine(folder, "media")));
        // With no absolute path at all, the relative path is joined to the base even though no
        // file is there.
        Assert.Equal(Path.Combine(folder, "x", "a.mp4"), SourcePaths.Expected(saved with { AbsolutePath = "" }, Path.Combine(folder, "x")));
    }

    [Fact]
    public void Resolve_finds_a_moved_file_flags_a_changed_one_and_leaves_a_missing_one_offline()
    {
        var project = Make.Project().Apply(new AppendClip(Make.Source("b.mp4"))).Apply(new AppendClip(Make.Source("c.mp4")));
        var folder = Make.Folder();
        // Each source is saved relative to folder, and its AbsolutePath still points at the real
        // file.
        var sources = project.Sources.Select(s => SourcePaths.ForSave(s, folder, folder)).ToArray();
        // a moved below the search folder, b rewritten at its place, c deleted.
        var deep = Directory.CreateDirectory(Path.Combine(folder, "deep", "er")).FullName;
        File.Move(sources[0].AbsolutePath, Path.Combine(deep, "clip.mp4"));
        File.WriteAllBytes(sources[1].AbsolutePath, new byte[99]);
        File.Delete(sources[2].AbsolutePath);
        // Clearing ResolvedPath leaves only the saved paths to go on, as when a project is opened.
        var opened = project with { Sources = [.. sources.Select(s => s with { ResolvedPath = "" })] };

        // A fresh, empty folder is passed first, so finding the moved file is left to the search
        // under folder.
        var result = SourcePaths.Resolve(opened, Make.Folder(), folder);

        Assert.Equal(Path.Combine(deep, "clip.mp4"), result.Project.Sources[0].ResolvedPath);
        // The 99 new bytes at b's place mark it changed rather than offline.
        Assert.Equal([sources[1].Id], result.Changed.AsEnumerable());
        Assert.Equal([sources[2].Id], result.Offline.AsEnumerable());
        Assert.True(result.Project.Sources[2].IsOffline);
        // All three sources had something happen to them, and three notices come back.
        Assert.Equal(3, result.Notices.Length);
        // Locate with an empty base finds the moved file by searching and reports None for the
        // deleted one.
        Assert.Equal(SourceFoundBy.Search, SourcePaths.Locate(opened.Sources[0], "", folder).By);
        Assert.Equal(SourceFoundBy.None, SourcePaths.Locate(opened.Sources[2], "", folder).By);
    }
}

public class ExportTextTests
{
    [Fact]
    public void Timecode_options_clean_and_describe_themselves()
    {
        // Every field is out of range or malformed: an unknown font 9 and place 7, a blank family,
        // a NaN size, a colour name and an opacity of 250.
        var options = new TimecodeOptions(true, (TimecodeFont)9, " ", double.NaN, (TimecodePlace)7, TimecodeRate.Custom, 29.97004, "green", 250, false, true).Clean();

        // Clean replaces each with a default or a limit: Analog, Consolas, 34, Top, white, and
        // opacity capped at 100. It also rounds 29.97004 to 29.97.
        Assert.Equal((TimecodeFont.Analog, "Consolas", 34d, TimecodePlace.Top, 29.97, "#FFFFFF", 100d), (options.Font, options.FontFamily, options.Size, options.Place, options.CustomFps, options.Color, options.Opacity));
        Assert.Equal("타임코드만  ·  아날로그  ·  34px  ·  위쪽  ·  29.97fps", options.Summary);
        // Size 2 is raised to 14, and an opacity below 100 is listed at the end of the summary.
        Assert.Equal("프레임 번호만  ·  Mono  ·  14px  ·  아래쪽  ·  영상 fps  ·  40%",
            new TimecodeOptions(true, TimecodeFont.Custom, "Mono", 2, TimecodePlace.Bottom, Opacity: 40, ShowTime: false).Clean().Summary);
        // The default rate yields 60 for an input of 500, Fps30 always gives 30, and Clip passes
        // the clip's 60 through.
        Assert.Equal((60d, 30d, 60d), (new TimecodeOptions().FpsFor(500), new TimecodeOptions(Rate: TimecodeRate.Fps30).FpsFor(24), new TimecodeOptions(Rate: TimecodeRate.Clip).FpsFor(60)));
    }

    [Fact]
    public void Containers_and_save_names()
    {
        // MOV swaps NVENC AV1 for HEVC, and MP4 keeps it. An unknown extension returns the shared
        // Default instance.
        Assert.Equal("hevc_nvenc", ExportContainers.Get("MOV").CodecFor("av1_nvenc"));
        Assert.Equal("av1_nvenc", ExportContainers.Get("mp4").CodecFor("av1_nvenc"));
        Assert.Same(ExportContainers.Default, ExportContainers.Get("webm"));

        var folder = Make.Folder();
        // The numbering and no-sound suffixes are stripped from the input name before the first
        // free number is chosen.
        Assert.Equal(Path.Combine(folder, "x_trim01.mp4"), ExportFlow.NextTrimPath("/in/x_trim07_nosound.mp4", folder));
        File.WriteAllText(Path.Combine(folder, "x_trim01.mp4"), "");
        File.WriteAllText(Path.Combine(folder, "x_trim02.partial.mp4"), "");
        // A .partial file also holds its number, so after 01 and 02 the next is 03.
        Assert.Equal(Path.Combine(folder, "x_trim03.mp4"), ExportFlow.NextTrimPath("/in/x.mp4", folder));
        // The no-sound flag adds the suffix back and is numbered apart from the plain names.
        Assert.Equal(Path.Combine(folder, "x_trim01_nosound.mp4"), ExportFlow.NextTrimPath("/in/x.mp4", folder, true));
        // Crop names start without a number and take the extension given.
        Assert.Equal(Path.Combine(folder, "y_crop.mov"), ExportFlow.NextCropPath("/in/y_crop03.mov", folder, ".mov"));
        File.WriteAllText(Path.Combine(folder, "y_crop.mp4"), "");
        // Once y_crop.mp4 exists, the next crop is numbered 02.
        Assert.Equal(Path.Combine(folder, "y_crop02.mp4"), ExportFlow.NextCropPath("/in/y.mp4", folder));
    }

    [Fact]
    public void Caption_tracks_become_srt_text_clipped_to_the_range()
    {
        var project = Make.Project();
        var t1 = project.Track(TrackKind.Subtitle).Id;
        // The first caption has a CRLF and a trailing space; the next one is blank.
        project = project.Apply(new AddCaption(t1, 15, 45, "안녕\r\n하세요 ", new CaptionLook()))
            .Apply(new AddCaption(t1, 90, 30, "  ", new CaptionLook()))
            .Apply(new AddTrack(TrackKind.Subtitle));
        project = project.Apply(new AddCaption(project.Track(TrackKind.Subtitle, 1).Id, 30, 30, "hello", new CaptionLook()));

        // In the range 30 to 300, the first caption, 15–60, is cut to 30–60 and shifted to 0–30,
        // one second at 30 fps.
        var files = CaptionTrack.Build(project, 30, 300);

        // The blank caption is dropped, and each track with text gives one file.
        Assert.Equal(2, files.Count);
        Assert.Equal(("kor", "1\n00:00:00,000 --> 00:00:01,000\n안녕\n하세요\n\n"), (files[0].Language, files[0].Text));
        // The second track gets und and a numbered title.
        Assert.Equal(("und", "Subtitle 2"), (files[1].Language, files[1].Title));
        // No caption falls in 200–300.
        Assert.Empty(CaptionTrack.Build(project, 200, 300));
        // Caption inputs are numbered from the index given, 1 here, and MP4 takes the mov_text
        // codec.
        Assert.Equal(["-map", "1:0", "-map", "2:0", "-c:s", "mov_text"], CaptionTrack.Outputs(files, 1, "mp4").Take(6));
    }

    [Fact]
    public void Encode_arguments_pick_nvenc_or_software_by_size()
    {
        var project = Make.Project();
        var profile = EncodeArguments.ProfileOf(project);
        // The default profile is 30 fps, NVENC H.264, and 48 kHz stereo at 192 kbps.
        Assert.Equal((30, "h264_nvenc", 48000, 2, 192), (profile.Fps, profile.Codec, profile.SampleRate, profile.Channels, profile.AudioKbps));

        var nvenc = EncodeArguments.Video(1920, 1080, new FrameRate(30000, 1001), profile with { Codec = "hevc_nvenc", Bitrate = 1 }, "mp4");
        Assert.Equal(["-c:v", "hevc_nvenc"], nvenc.Take(2));
        // A Bitrate of 1 comes out as 200000.
        Assert.Equal("200000", nvenc[nvenc.IndexOf("-b:v") + 1]);
        Assert.Equal("30000/1001", nvenc[nvenc.LastIndexOf("-r") + 1]);
        // HEVC in MP4 gets the hvc1 tag.
        Assert.Equal("hvc1", nvenc[nvenc.IndexOf("-tag:v") + 1]);
        // At 8192×4320 the software encoder is picked instead of NVENC.
        var software = EncodeArguments.Video(8192, 4320, new FrameRate(30, 1), profile, "mp4");
        Assert.Equal(["-c:v", "libx264"], software.Take(2));
        Assert.DoesNotContain("-tag:v", software);

        // This is an audio-only job: the graph yields only aout, and it spans 48000 samples.
        var job = new FfmpegJob([], "anullsrc[aout]", null, "aout", []) { Samples = 48000 };
        var encode = EncodeArguments.Encode(job, project, 1920, 1080, new ExportEncoding(profile), "/out/a.mp4", null);
        Assert.DoesNotContain("-c:v", encode);
        // Without faststart, the tail reserves moov space through MoovReserve, then names the
        // format and the path.
        Assert.Equal(["-moov_size", EncodeArguments.MoovReserve(0, 48000).ToString(), "-f", "mp4", "/out/a.mp4"], encode.TakeLast(5));
        // Passing true puts +faststart where the reservation was.
        Assert.Equal(["-movflags", "+faststart"], EncodeArguments.Encode(job, project, 1920, 1080, new ExportEncoding(profile), "/out/a.mp4", null, true).TakeLast(5).Take(2));
        // The too-small-reservation failure is recognised from its message text.
        Assert.True(EncodeArguments.MoovTooSmall(new Exception("reserved_moov_size is too small")));
    }

    [Fact]
    public void Save_time_texts_and_speeds()
    {
        // The durations read as whole units: 0.2 shows as one second, 59.1 as one minute, and 760
        // as 13 minutes.
        Assert.Equal(["1초", "1분", "9분 5초", "13분", "1시간 1분"], new[] { 0.2, 59.1, 545, 760, 3700 }.Select(SavePlanner.TimeText));
        Assert.Equal(2 + 1.0, SaveSpeed.Copy(350_000_000));
        SaveSpeed.Remember("libx264", "test-codec", 1_000_000);
        Assert.Equal(2 + 10, SaveSpeed.Bake("libx264", "test-codec", 1000, 100, 10, 10), 6);
        // Range(10) gives 8 to 12, 20 percent either side.
        Assert.Equal((8, 12), SlowSave.Range(10));
        Assert.Equal("약 1분 ~ 1분 30초", SlowSave.RangeText((60, 90)));
        Assert.Equal("약 1시간", SlowSave.RangeText((3600, 3600)));
        // Words gives the dialog heading, the reason with its time range, and a guide that begins
        // with the reason and the encoder.
        var (heading, detail, guide) = SlowSave.Words("자막 굽기", "H.264", (60, 90));
        Assert.Equal(("다시 구워 저장할까요?", "자막 굽기 — 예상 시간 약 1분 ~ 1분 30초"), (heading, detail));
        Assert.StartsWith("까닭: 자막 굽기\n인코더: H.264", guide);
    }
}
