using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using EVRARO;

namespace EVRARO.Editing;

/// <summary>
/// 편집 프로젝트의 계약을 한곳에 모은다.
///  - Validate: 어긋난 것 목록을 돌려준다, 목록이 비면 맞는 것
///  - Clean: 어긋난 것을 고치거나 빼고, 알림 목록과 함께 돌려준다
///  - 그 밖의 Clean… 함수: 값 하나를 계약이 허용하는 모양으로 다듬는다
/// </summary>
public static class ProjectRules
{
    /// <summary>계약이 허용하는 배율의 상하한</summary>
    public const double MinZoom = 0.01, MaxZoom = 100.0;
    /// <summary>계약이 허용하는 음량 (dB) 의 상하한</summary>
    public const double MinVolumeDb = -96.0, MaxVolumeDb = 24.0;

    /// <summary>자막 클립 이름이 비었을 때 쓰는 기본 이름</summary>
    public const string CaptionClipName = "자막";
    /// <summary>자막 글자 크기의 상하한</summary>
    public const double MinCaptionSize = 8.0, MaxCaptionSize = 400.0;
    /// <summary>새 자막의 기본 글자 색·바깥선 색</summary>
    public const string DefaultColor = "#FFFFFF", DefaultOutline = "#000000";
    /// <summary>새 자막·새 프로젝트의 기본 글꼴 이름</summary>
    public const string DefaultFont = "Malgun Gothic";
    /// <summary>허용하는 자막 바깥선의 굵기 상한</summary>
    public const double MaxOutlineWidth = 0.2;
    /// <summary>새 자막의 기본 바깥선 굵기</summary>
    public const double DefaultOutlineWidth = 0.06;
    /// <summary>자막 클립의 가장 짧은 길이 (초)</summary>
    public const double MinCaptionSeconds = 0.1;
    /// <summary>자막 글 수 한도</summary>
    public const int MaxCaptionText = 500;
    /// <summary>자막 글꼴 이름 길이 한도</summary>
    public const int MaxCaptionFontLength = 64;
    /// <summary>새로 얹는 자막 조각의 기본 글</summary>
    public const string DefaultCaptionText = "새 자막";
    /// <summary>사진 클립의 기본 길이 (초)</summary>
    public const double StillSeconds = 5.0;
    /// <summary>반복 기준 길이 (초)</summary>
    public const double RepeatSeconds = 3600;

    /// <summary>
    /// 프로젝트가 계약을 지키는지 살펴 어긋난 것 목록을 돌려준다.
    /// 비어 있으면 맞는 것이다.
    /// </summary>
    public static ImmutableArray<string> Validate(Project project)
    {
        var problems = ImmutableArray.CreateBuilder<string>();
        var rate = project.Sequence?.FrameRate ?? FrameRate.Default;

        var sources = new Dictionary<string, MediaSource>(StringComparer.Ordinal);
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var maxNumber = 0;
        void Id(string id, string what)
        {
            if (string.IsNullOrEmpty(id)) { problems.Add(what + " id 가 비었습니다"); return; }
            if (!ids.Add(id)) problems.Add("id 가 겹칩니다 · " + id);
            maxNumber = Math.Max(maxNumber, ProjectQueries.IdNumber(id));
        }

        // Without a usable sequence, the frame-rate and region checks cannot mean anything, so
        // validation stops here.
        if (project.Sequence is not { Width: >= 2, Height: >= 2 })
        {
            problems.Add("시퀀스 크기가 잘못됐습니다");
            return problems.ToImmutable();
        }

        if (string.IsNullOrWhiteSpace(project.CaptionFont))
        {
            problems.Add("자막 글꼴이 비었습니다");
        }

        // A default ImmutableArray throws when enumerated, so validation stops before the loops
        // below.
        if (project.Sources.IsDefault || project.Tracks.IsDefault)
        {
            problems.Add("원본 · 트랙 목록이 없습니다");
            return problems.ToImmutable();
        }

        // 원본을 먼저 모아 클립이 찾을 수 있게 한다
        foreach (var source in project.Sources)
        {
            if (source is null) { problems.Add("빈 원본이 있습니다"); continue; }
            Id(source.Id, "원본");
            // Only the first source with a given id is used for clip lookups. Duplicates are still
            // reported by Id.
            if (!string.IsNullOrEmpty(source.Id)) sources.TryAdd(source.Id, source);
        }

        foreach (var kind in TrackKinds.All)
        {
            var count = project.Tracks.Count(t => t is not null && t.Kind == kind);
            if (count < 1)
                problems.Add(TrackKinds.Label(kind, 0) + " 트랙이 없습니다");
            if (count > TrackKinds.MaxPerKind)
                problems.Add($"{TrackKinds.Name(kind)} 트랙이 8개를 넘습니다");
        }

        var mediaByLink = new Dictionary<string, List<MediaClip>>(StringComparer.Ordinal);
        foreach (var track in project.Tracks)
        {
            if (track is null) { problems.Add("빈 트랙이 있습니다"); continue; }
            Id(track.Id, "트랙");
            if (!TrackKinds.IsKnown(track.Kind))
            {
                problems.Add("트랙 종류를 알 수 없습니다 · " + track.Id);
                continue;
            }
            // The label is built lazily on first use and then cached. The null! start value relies
            // on the ??= below.
            string label = null!;
            string Label() => label ??= ProjectQueries.Label(project, track.Id);
            if (track.Clips.IsDefault)
            {
                problems.Add(Label() + " 트랙의 클립 목록이 없습니다");
                continue;
            }
            Clip? previous = null;
            foreach (var clip in track.Clips)
            {
                if (clip is null) { problems.Add(Label() + " 트랙에 빈 클립이 있습니다"); continue; }
                Id(clip.Id, "클립");
                if (!TrackKinds.TryOf(clip, out var resolved))
                    problems.Add("알 수 없는 클립 종류입니다 · " + clip.Id);
                else if (resolved != track.Kind)
                    problems.Add(Label() + " 트랙에 맞지 않는 클립이 있습니다 · " + clip.Id);
                if (clip.Length < 1)
                    problems.Add("클립 길이가 1 프레임보다 짧습니다 · " + clip.Id);
                if (clip.Start < 0)
                    problems.Add("클립이 0 앞에서 시작합니다 · " + clip.Id);
                // Clips must already be sorted by Start and must not overlap. A clip may begin
                // exactly at the previous End.
                if (previous is not null && clip.Start < previous.End)
                    problems.Add(Label() + " 트랙의 클립이 겹치거나 차례가 아닙니다 · " + previous.Id + ", " + clip.Id);
                // Previous is updated even when this clip has its own problems, so each clip is
                // compared only with the one just before it.
                previous = clip;
                if (clip is MediaClip media)
                {
                    CheckMedia(media, sources, rate, problems);
                    if (!string.IsNullOrEmpty(media.LinkId))
                    {
                        if (!mediaByLink.TryGetValue(media.LinkId, out var group)) mediaByLink[media.LinkId] = group = [];
                        group.Add(media);
                    }
                }
                else if (clip is CaptionClip caption && (caption.Text is null || caption.Look is null))
                {
                    problems.Add("자막 내용이 비었습니다 · " + clip.Id);
                }
            }
        }

        // 다음 번호는 이미 쓴 번호보다 커야 한다 — id 가 겹치지 않도록
        foreach (var (linkId, group) in mediaByLink)
        {
            // A link id also consumes a number, so NextId must be above it too.
            maxNumber = Math.Max(maxNumber, ProjectQueries.IdNumber(linkId));
            if (!IsValidLink(group))
                problems.Add("링크 묶음이 맞지 않습니다 · " + linkId);
        }
        // Equal is also an error: NextId must be strictly greater than every number already used.
        if (project.NextId <= maxNumber)
            problems.Add($"다음 id 번호({project.NextId})가 이미 쓴 번호({maxNumber})보다 크지 않습니다");

        var marks = project.Marks;
        if (marks is null)
        {
            problems.Add("구간 값이 없습니다");
        }
        else
        {
            if (marks.In is < 0 || marks.Out is < 0 || marks.LoopIn is < 0 || marks.LoopOut is < 0)
                problems.Add("구간이 0 앞입니다");
            if (marks is { In: { } markIn, Out: { } markOut } && markOut <= markIn)
                problems.Add("구간 끝이 시작보다 앞입니다");
            if (marks is { LoopIn: { } loopIn, LoopOut: { } loopOut } && loopOut <= loopIn)
                problems.Add("선택 범위 끝이 시작보다 앞입니다");
        }

        if (project.Output?.Region is { } region && !RegionFits(region, project.Sequence))
            problems.Add("크롭 영역이 화면 밖이거나 너무 작습니다");

        return problems.ToImmutable();
    }

    /// <summary>프로젝트가 계약을 지키는지</summary>
    public static bool IsValid(Project project) => Validate(project).IsEmpty;

    /// <summary>영상·소리 조각 검사 — 원본 있는지, 범위, 그림·소리 있는지, 효과</summary>
    private static void CheckMedia(
        MediaClip media, Dictionary<string, MediaSource> sources, FrameRate rate, ImmutableArray<string>.Builder problems)
    {
        // When the source is missing, the range and stream checks are skipped, because they need
        // the source's length and streams.
        if (string.IsNullOrEmpty(media.SourceId) || !sources.TryGetValue(media.SourceId!, out var source))
        {
            problems.Add("클립의 원본이 없습니다 · " + media.Id);
            return;
        }
        if (media.In < 0)
            problems.Add("클립의 원본 시작이 0 앞입니다 · " + media.Id);
        // For example, In 100 and Length 50 need a source of at least 150 frames.
        if (media.In + media.Length > ProjectQueries.SourceFrames(source, rate))
            problems.Add("클립이 원본 길이를 넘습니다 · " + media.Id);
        if (media is VideoClip && !source.HasVideo)
            problems.Add("그림이 없는 원본에 영상 클립이 있습니다 · " + media.Id);
        if (media is AudioClip && !source.HasAudio)
            problems.Add("소리가 없는 원본에 소리 클립이 있습니다 · " + media.Id);

        ClipEffects.Check(media, problems.Add);
    }

    /// <summary>
    /// 링크 묶음 계약 — 클립이 둘 이상, 영상 클립은 꼭 하나, 소리 클립은 하나 이상이고, 시작·길이가 모두 같다.
    /// 검사와 링크 정리가 같이 쓴다.
    /// </summary>
    public static bool IsValidLink(IReadOnlyCollection<MediaClip> group) =>
        group.Count >= 2 &&
        group.Count(c => c is VideoClip) == 1 &&
        group.Any(c => c is AudioClip) &&
        group.All(c => c.Start == group.First().Start && c.Length == group.First().Length);

    /// <summary>크롭 영역이 기준 화면 안에 들고 너무 작지 않은지</summary>
    private static bool RegionFits(PixelRect region, SequenceSettings sequence) =>
        region.X >= 0 && region.Y >= 0 && region.Width >= 2 && region.Height >= 2 &&
        region.X + region.Width <= sequence.Width && region.Y + region.Height <= sequence.Height;

    // --- 페이드 인·아웃 ---

    /// <summary>조각의 페이드 인·아웃을 읽는다</summary>
    public static (Fade? In, Fade? Out) Fades(MediaClip clip) => (clip.FadeIn, clip.FadeOut);

    /// <summary>조각의 페이드 인·아웃을 바꾼 조각을 돌려준다</summary>
    public static MediaClip WithFades(MediaClip clip, Fade? fadeIn, Fade? fadeOut)
        => clip with { FadeIn = fadeIn, FadeOut = fadeOut };

    /// <summary>
    /// 페이드 인·아웃을 길이에 맞춘다: 각각 0 ~ length 로 자르고, 합이 length 를 넘으면 페이드 아웃을
    /// (shrinkInFirst 이면 페이드 인을) 줄인다. 길이가 0 이 된 페이드는 끈다.
    /// </summary>
    public static (Fade? In, Fade? Out) FitFades(Fade? fadeIn, Fade? fadeOut, long length, bool shrinkInFirst = false)
    {
        long inLen = fadeIn?.Length ?? 0, outLen = fadeOut?.Length ?? 0;
        // A negative length is treated as 0, so both fades are turned off.
        inLen = Math.Clamp(inLen, 0, Math.Max(0, length));
        outLen = Math.Clamp(outLen, 0, Math.Max(0, length));
        // For example, with length 100, in 70 and out 50, out shrinks to 30, or with
        // shrinkInFirst, in shrinks to 50.
        if (inLen + outLen > length)
        {
            if (shrinkInFirst) inLen = Math.Max(0, length - outLen);
            else outLen = Math.Max(0, length - inLen);
        }
        return (FadeOrOff(fadeIn, inLen), FadeOrOff(fadeOut, outLen));

        // 0이면 끄고, 길이가 같으면 그대로 두고, 다르면 길이를 바꾼 직선 페이드로 한다
        static Fade? FadeOrOff(Fade? old, long n) =>
            n <= 0 ? null : old?.Length == n ? old : (old ?? new Fade()) with { Length = n, Curve = FadeCurve.Linear };
    }

    /// <summary>조각에 맞도록 페이드 인·아웃을 자른다(FitFades 의 조각 편). 조각 종류는 그대로 둔다.</summary>
    public static Clip FitClipFades(Clip clip, bool shrinkInFirst = false) => ClipEffects.FitToLength(clip, shrinkInFirst);

    /// <summary>색 글을 ColorText 규칙으로 다듬고, 맞지 않으면 fallback 을 준다</summary>
    public static string CleanColor(string? value, string fallback) => ColorText.Clean(value, fallback);

    /// <summary>자막 불투명도를 0~100 의 정수로 정돈한다 (유한한 수가 아니면 100).</summary>
    public static double CleanCaptionOpacity(double value) => double.IsFinite(value) ? Math.Clamp(Math.Round(value), 0, 100) : 100;

    /// <summary>자막 글을 한도까지로 자른다 (없으면 기본 글).</summary>
    public static string CleanCaptionText(string? text)
    {
        text ??= DefaultCaptionText;
        // The cut counts UTF-16 code units, so it can split a surrogate pair.
        return text.Length <= MaxCaptionText ? text : text[..MaxCaptionText];
    }

    /// <summary>
    /// 자막의 자리·크기·색·바깥선·불투명도·정렬을 다듬는다 — 유한하지 않은 값은 기본값, 범위를 넘는 값은 한도로 자른다.
    /// 모양이 없으면 화면 크기에 맞춘 새 모양을 쓴다.
    /// </summary>
    public static CaptionLook CleanLook(CaptionLook? look, int width, int height)
    {
        // The default look is centred horizontally at 84% of the height, with a size of height/16.
        // For example, a height of 1080 gives Y 907.2 and a size of 68.
        look ??= new CaptionLook
        {
            X = width / 2.0,
            Y = height * 0.84,
            Size = height > 0 ? Math.Clamp(Math.Round(height / 16.0), MinCaptionSize, MaxCaptionSize) : 48.0,
        };
        var x = double.IsFinite(look.X) ? look.X : width / 2.0;
        var y = double.IsFinite(look.Y) ? look.Y : height * 0.84;
        // Position is clamped only when the frame has a real size, so a zero-size frame does not
        // squash X and Y to 0.
        if (width > 0 && height > 0) { x = Math.Clamp(x, 0, width); y = Math.Clamp(y, 0, height); }
        var cleaned = look with
        {
            X = x,
            Y = y,
            Size = double.IsFinite(look.Size) ? Math.Clamp(look.Size, MinCaptionSize, MaxCaptionSize) : 48.0,
            Color = CleanColor(look.Color, DefaultColor),
            Outline = CleanColor(look.Outline, DefaultOutline),
            OutlineWidth = double.IsFinite(look.OutlineWidth) ? Math.Clamp(look.OutlineWidth, 0, MaxOutlineWidth) : DefaultOutlineWidth,
            Opacity = CleanCaptionOpacity(look.Opacity),
            Align = Enum.IsDefined(look.Align) ? look.Align : CaptionAlign.Center,
        };
        // Returning the original instance when nothing changed lets callers use a reference check
        // to detect "no change".
        return cleaned == look ? look : cleaned;
    }

    /// <summary>
    /// 변형 값 하나를 편집 계약이 허용하는 모양으로 만든다.
    /// 배율은 0.01 ~ 100, 불투명도는 0 ~ 1, 그 밖의 값은 그대로.
    /// 유한한 수가 아니면 null.
    /// </summary>
    public static double? CleanTransformValue(TransformProperty property, double value)
    {
        if (!double.IsFinite(value)) return null;
        return property switch
        {
            TransformProperty.Zoom => Math.Clamp(value, MinZoom, MaxZoom),
            TransformProperty.Opacity => Math.Clamp(value, 0, 1),
            _ => value,
        };
    }

    /// <summary>원본으로 만든 클립의 처음 길이 — 사진은 StillSeconds, 반복 원본은 LoopSeconds, 그 밖에는 null</summary>
    public static long? FirstLength(MediaSource source, FrameRate rate) => source switch
    {
        _ when source.Still => Math.Max(1, rate.FloorFrames(StillSeconds)),
        _ when source.Loops => Math.Max(1, rate.FloorFrames(source.LoopSeconds)),
        _ => null,
    };

    /// <summary>음량(dB)을 편집 계약 값으로 만든다 — 유한한 숫자가 아니면 0(값이 없는 것)</summary>
    public static double CleanVolume(double db) => double.IsFinite(db) ? Math.Clamp(db, MinVolumeDb, MaxVolumeDb) : 0.0;

    /// <summary>트랙 이름을 다듬는다: 줄 바꿈은 빈칸으로, 앞뒤 빈칸은 없애고, 40자까지. 빈 값이면 종류별 기본값</summary>
    public static string CleanTrackName(string? name, TrackKind kind, int index)
    {
        var trimmed = (name ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        // A negative index is raised to 0 before the default name is built.
        if (trimmed.Length == 0) return TrackKinds.DefaultName(kind, Math.Max(0, index));
        return trimmed.Length <= TrackKinds.MaxNameLength ? trimmed : trimmed[..TrackKinds.MaxNameLength];
    }

    /// <summary>원본의 색상행렬을 파일에 쓰는 형태로 다듬는다(MediaTools.CleanMatrix 의 형식)</summary>
    public static string CleanMatrix(string? matrix) => MediaTools.CleanMatrix(matrix);

    /// <summary>계약에 맞지 않는 것을 고치거나 뺀 프로젝트와, 바꾼 것을 알리는 글 목록을 돌려준다</summary>
    public static (Project Project, ImmutableArray<string> Notices) Clean(Project project)
    {
        var notices = new List<string>();
        // Identical notices are reported once, for example when several unknown tracks are
        // dropped.
        void Note(string text) { if (!notices.Contains(text)) notices.Add(text); }

        var sequence = CleanSequence(project.Sequence ?? new SequenceSettings());
        var rate = sequence.FrameRate;

        // 원본 — id 가 비어 있거나 겹치는 것을 뺀다
        var sources = new List<MediaSource>();
        var sourceIds = new Dictionary<string, MediaSource>(StringComparer.Ordinal);
        // Null sources are skipped without a notice.
        foreach (var source in (project.Sources.IsDefault ? [] : project.Sources).Where(s => s is not null))
        {
            // When two sources share an id, the first one is kept and the later ones are dropped.
            if (string.IsNullOrEmpty(source.Id) || sourceIds.ContainsKey(source.Id)) { Note("id 가 잘못된 원본을 뺐습니다 · " + source.Name); continue; }
            var name = string.IsNullOrWhiteSpace(source.Name) ? FileName(source.Path ?? source.AbsolutePath) : source.Name;
            var cleanedSource = source with
            {
                Name = name ?? "",
                Codec = source.Codec ?? "",
                ColorMatrix = CleanMatrix(source.ColorMatrix),
                // 유한하지 않거나 0 이하인 길이는 0 으로 둔다
                Duration = double.IsFinite(source.Duration) && source.Duration > 0 ? source.Duration : 0.0,
                Width = Math.Max(0, source.Width),
                Height = Math.Max(0, source.Height),
                Size = Math.Max(0L, source.Size),
                VideoBitrate = Math.Max(0, source.VideoBitrate),
                AudioBitrate = Math.Max(0, source.AudioBitrate),
            };
            sources.Add(cleanedSource);
            sourceIds[cleanedSource.Id] = cleanedSource;
        }

        // 다음 번호는 번호를 쓴 곳(원본 Id와 조각 Id, 링크 Id)보다 커야 한다
        var usedIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var source in sources) usedIds.Add(source.Id);
        // Next starts at least one past the highest source number and never below 1. For example,
        // sources "s3" and "s9" with NextId 4 give a next of 10, assuming IdNumber reads the
        // trailing number.
        var next = Math.Max(
            Math.Max(1, project.NextId),
            sources.Select(s => ProjectQueries.IdNumber(s.Id)).DefaultIfEmpty(0).Max() + 1);

        // 트랙 — 알 수 없는 종류는 뺀다, 종류별 개수는 한도까지로 깎는다
        var kept = new List<Track>();
        var countByKind = new Dictionary<TrackKind, int>();
        foreach (var track in project.Tracks.IsDefault ? [] : project.Tracks)
        {
            if (track is null) continue;
            if (!TrackKinds.IsKnown(track.Kind)) { Note("종류를 알 수 없는 트랙을 뺐습니다"); continue; }
            var taken = countByKind.GetValueOrDefault(track.Kind);
            // Tracks beyond the eighth of one kind are dropped in input order, so the earliest
            // eight survive.
            if (taken >= TrackKinds.MaxPerKind)
            {
                Note($"{TrackKinds.Name(track.Kind)} 트랙이 8개를 넘어 뒤 트랙을 뺐습니다 · {track.Name}");
                continue;
            }
            countByKind[track.Kind] = taken + 1;
            kept.Add(track);
        }
        // 트랙이 하나도 없는 종류에는 빈 트랙을 채운다
        foreach (var kind in TrackKinds.All)
            if (!countByKind.ContainsKey(kind))
                kept.Add(new Track { Id = "", Kind = kind, Name = "" });

        // 비어 있거나 겹치는 트랙 id 는 아래에서 새로 낸다
        var trackIds = new List<string>();
        foreach (var track in kept)
        {
            // HashSet.Add returns false for a repeat, so only the first track with a given id
            // keeps it. Every later duplicate, and every empty id, is stored as "" and gets a
            // fresh id in the loop below.
            var id = !string.IsNullOrEmpty(track.Id) && usedIds.Add(track.Id) ? track.Id : "";
            trackIds.Add(id);
            if (id.Length > 0) next = Math.Max(next, ProjectQueries.IdNumber(id) + 1);
        }

        var clipIdsSeen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var track in kept)
            foreach (var clip in track.Clips.IsDefault ? [] : track.Clips)
                if (clip is not null && !string.IsNullOrEmpty(clip.Id) && !usedIds.Contains(clip.Id) && clipIdsSeen.Add(clip.Id))
                    next = Math.Max(next, ProjectQueries.IdNumber(clip.Id) + 1);
        // Link ids share the same number space as other ids. Raising next past them keeps FreshId
        // from producing a number that an existing link already uses.
        foreach (var track in kept)
            foreach (var clip in track.Clips.IsDefault ? [] : track.Clips)
                if (clip is MediaClip { LinkId: { Length: > 0 } } linked)
                    next = Math.Max(next, ProjectQueries.IdNumber(linked.LinkId!) + 1);

        // 아직 쓰지 않은 새 id 를 낸다
        string FreshId(string prefix)
        {
            string fresh;
            // The post-increment takes the current value of next and then advances it, so a
            // rejected candidate is never tried twice. For example, with next at 7, the first call
            // tries "t7" and leaves next at 8.
            do fresh = prefix + next++.ToString(System.Globalization.CultureInfo.InvariantCulture);
            while (usedIds.Contains(fresh) || clipIdsSeen.Contains(fresh));
            usedIds.Add(fresh);
            return fresh;
        }

        var tracks = new List<Track>();
        var countByKindFinal = new Dictionary<TrackKind, int>();
        var assignedIds = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < kept.Count; index++)
        {
            var track = kept[index];
            var trackId = trackIds[index].Length > 0 ? trackIds[index] : FreshId("t");
            var ordinal = countByKindFinal.GetValueOrDefault(track.Kind);
            countByKindFinal[track.Kind] = ordinal + 1;
            var trackLabel = TrackKinds.Label(track.Kind, ordinal);

            // 클립마다 종류·id·길이·원본을 맞춘다
            var cleaned = new List<Clip>();
            foreach (var clip in track.Clips.IsDefault ? [] : track.Clips)
            {
                if (clip is null) continue;
                if (!TrackKinds.TryOf(clip, out var clipKind))
                    { Note(trackLabel + " 트랙의 알 수 없는 클립을 뺐습니다 · " + clip.Name); continue; }
                if (clipKind != track.Kind)
                    { Note(trackLabel + " 트랙에 맞지 않는 클립을 뺐습니다 · " + clip.Name); continue; }
                var id = clip.Id;
                // A clip keeps its id only if the id is non-empty, is not used by a source or
                // track, and has not already been assigned to an earlier clip. Otherwise it gets a
                // fresh "c" id, so ids stay unique across the whole project.
                if (string.IsNullOrEmpty(id) || usedIds.Contains(id) || !assignedIds.Add(id))
                {
                    id = FreshId("c");
                    assignedIds.Add(id);
                }
                else usedIds.Add(id);
                var named = clip.Name ?? "";
                var identified = clip with { Id = id, Name = named };
                // Zero-length clips are dropped after they take an id, so that id stays reserved.
                if (identified.Length < 1) { Note("길이가 없는 클립을 뺐습니다 · " + trackLabel + " " + identified.Name); continue; }
                // A negative start is moved to 0 before overlaps are resolved below.
                var start = identified.Start < 0 ? identified with { Start = 0 } : identified;
                Clip? fixedClip = start switch
                {
                    MediaClip media => CleanMedia(media, sourceIds, rate, trackLabel, Note),
                    CaptionClip caption => caption with
                    {
                        Text = CleanCaptionText(caption.Text),
                        Look = CleanLook(caption.Look, sequence.Width, sequence.Height),
                        Name = string.IsNullOrEmpty(caption.Name) ? CaptionClipName : caption.Name,
                    },
                    _ => null,
                };
                if (fixedClip is not null) cleaned.Add(fixedClip);
            }

            // 시작 순으로 놓고, 앞 클립과 겹치면 뒤로 민다
            cleaned = cleaned.OrderBy(c => c.Start).ToList();
            // This is a single pass from the left. A pushed clip's new End is compared with the
            // following clip, so a shift can ripple down the track. Clip lengths are never
            // shortened here.
            for (var clipIndex = 1; clipIndex < cleaned.Count; clipIndex++)
                if (cleaned[clipIndex].Start < cleaned[clipIndex - 1].End)
                {
                    Note(trackLabel + " 트랙에서 겹친 클립을 뒤로 밀었습니다 · " + cleaned[clipIndex].Name);
                    cleaned[clipIndex] = cleaned[clipIndex] with { Start = cleaned[clipIndex - 1].End };
                }

            tracks.Add(new Track
            {
                Id = trackId,
                Kind = track.Kind,
                Name = CleanTrackName(track.Name, track.Kind, ordinal),
                Enabled = track.Enabled,
                Clips = [.. cleaned],
                UnknownClips = track.UnknownClips.IsDefault ? [] : track.UnknownClips,
                Extra = track.Extra,
            });
        }

        var result = new Project
        {
            Schema = Project.CurrentSchema,
            App = project.App ?? "",
            NextId = next,
            Sequence = sequence,
            CaptionFont = string.IsNullOrWhiteSpace(project.CaptionFont) || project.CaptionFont.Trim().Length > MaxCaptionFontLength
                ? DefaultFont : project.CaptionFont.Trim(),
            Sources = [.. sources],
            Tracks = OrderTracks(tracks),
            Marks = CleanMarks(project.Marks),
            Output = (project.Output ?? new OutputSettings()) with { Region = CleanRegion(project.Output?.Region, sequence) },
            UnknownTracks = project.UnknownTracks.IsDefault ? [] : project.UnknownTracks,
            Extra = project.Extra,
        };
        // Links are checked only after every clip has been fixed, because dropping, trimming or
        // moving clips above can break a group that was valid in the input.
        result = DissolveBrokenLinks(result, out var dissolved);
        foreach (var id in dissolved) Note("맞지 않는 링크를 풀었습니다 · " + id);
        // Pruning runs last because clips dropped above may leave sources that nothing uses.
        result = PruneSources(result);
        return (result, [.. notices]);
    }

    /// <summary>원본이 없거나 맞지 않거나 범위 밖인 클립은 버리고, 원본보다 길면 줄인다</summary>
    private static MediaClip? CleanMedia(
        MediaClip media, Dictionary<string, MediaSource> sources, FrameRate rate, string label, Action<string> note)
    {
        if (string.IsNullOrEmpty(media.SourceId) || !sources.TryGetValue(media.SourceId!, out var source))
            { note("원본이 없는 클립을 뺐습니다 · " + label + " " + media.Name); return null; }
        if (media is VideoClip && !source.HasVideo || media is AudioClip && !source.HasAudio)
            { note("원본에 맞지 않는 클립을 뺐습니다 · " + label + " " + media.Name); return null; }
        var sourceFrames = ProjectQueries.SourceFrames(source, rate);
        // A negative In is moved to 0 before the range checks. Length is cut so the clip ends
        // exactly at the end of the source.
        var clean = media.In < 0 ? media with { In = 0 } : media;
        // After this check, sourceFrames - In is at least 1, so a trimmed clip is never empty.
        if (clean.In >= sourceFrames)
            { note("원본 범위 밖의 클립을 뺐습니다 · " + label + " " + media.Name); return null; }
        if (clean.In + clean.Length > sourceFrames)
        {
            note("원본보다 긴 클립을 줄였습니다 · " + label + " " + media.Name);
            clean = clean with { Length = sourceFrames - clean.In };
        }
        // An empty link id is treated the same as having no link.
        if (clean.LinkId is { Length: 0 }) clean = clean with { LinkId = null };
        return ClipEffects.Clean(clean);
    }

    /// <summary>변형 값들을 편집 계약이 허용하는 모양으로 만든다(배율 0.01 ~ 100, 불투명도 0 ~ 1, 값이 없으면 기본값으로; 키프레임은 같은 프레임에 하나만 두고 차례대로 맞춘다)</summary>
    public static Transform CleanTransform(Transform transform)
    {
        transform ??= Transform.Identity;
        var cleaned = transform;
        foreach (var property in Enum.GetValues<TransformProperty>())
        {
            var value = transform.Get(property);
            // A property with no value is reset to its default, and its keyframes are dropped.
            if (value is null) { cleaned = cleaned.With(property, new AnimatedValue(Transform.DefaultOf(property))); continue; }
            var scalar = CleanTransformValue(property, value.Value) ?? Transform.DefaultOf(property);
            var keyframes = ImmutableArray.ToImmutableArray(
                (value.Keys.IsDefault ? [] : value.Keys)
                .Where(k => k is not null)
                .Select(k => k with { Value = CleanTransformValue(property, k.Value) ?? Transform.DefaultOf(property), Ease = Enum.IsDefined(k.Ease) ? k.Ease : EVRARO.Ease.Linear })
                .GroupBy(k => k.At)
                .Select(g => g.Last())
                .OrderBy(k => k.At));
            // A new value is stored only when something actually changed, so a transform that is
            // already clean comes back as the same instance.
            if (scalar != value.Value || value.Keys.IsDefault || !keyframes.SequenceEqual(value.Keys))
            {
                cleaned = cleaned.With(property, value with { Value = scalar, Keys = keyframes });
            }
        }
        return cleaned;
    }

    /// <summary>짝수로 내리고, 2 보다 작지 않게 한다</summary>
    public static int EvenSize(int value) => Math.Max(2, value & ~1);

    /// <summary>시퀀스 설정을 다듬는다: 크기는 짝수로, 모르는 코덱·비트레이트·음성·색 값은 기본값으로</summary>
    private static SequenceSettings CleanSequence(SequenceSettings sequence)
    {
        var width = sequence.Width >= 2 ? EvenSize(sequence.Width) : 1920;
        var height = sequence.Height >= 2 ? EvenSize(sequence.Height) : 1080;
        var encoding = sequence.Encoding ?? new EncodingDefaults();
        var codec = EncodingProfile.IsCodec(encoding.Codec) ? encoding.Codec : "h264_nvenc";
        // A bitrate of 0 or below stays 0. Any other value is clamped to between 1 and 250 Mbit/s.
        var bitrate = encoding.Bitrate <= 0 ? 0 : Math.Clamp(encoding.Bitrate, 1_000_000, 250_000_000);
        var audioKbps = EncodingProfile.AudioKbpsChoices.Contains(encoding.AudioKbps) ? encoding.AudioKbps : 192;
        var colorMatrix = CleanMatrix(sequence.ColorMatrix);
        return sequence with
        {
            Width = width,
            Height = height,
            FrameRate = new FrameRate(sequence.FrameRate.Num, sequence.FrameRate.Den),
            SampleRate = EncodingProfile.SampleRates.Contains(sequence.SampleRate) ? sequence.SampleRate : 48000,
            Channels = sequence.Channels is 1 or 2 ? sequence.Channels : 2,
            ColorMatrix = colorMatrix.Length > 0 ? colorMatrix : "bt709",
            // 색상범위는 pc 가 아니면 tv
            ColorRange = (sequence.ColorRange ?? "").Trim().ToLowerInvariant() is "pc" ? "pc" : "tv",
            Encoding = encoding with { Codec = codec, Bitrate = bitrate, AudioKbps = audioKbps },
        };
    }

    /// <summary>
    /// 구간을 다듬는다 — 음수인 값은 끄고, 끝이 시작보다 앞이거나 같으면 끝을 끈다.
    /// </summary>
    private static Marks CleanMarks(Marks marks)
    {
        long? NonNegative(long? value) => value is >= 0 ? value : null;
        marks ??= new Marks();
        long? mIn = NonNegative(marks.In), mOut = NonNegative(marks.Out);
        long? loopIn = NonNegative(marks.LoopIn), loopOut = NonNegative(marks.LoopOut);
        // An end equal to or before the start is turned off, and the start is kept.
        if (mIn is { } a && mOut is { } b && b <= a) mOut = null;
        if (loopIn is { } c && loopOut is { } d && d <= c) loopOut = null;
        return marks with { In = mIn, Out = mOut, LoopIn = loopIn, LoopOut = loopOut };
    }

    /// <summary>
    /// 출력 영역을 기준 화면 안으로 잘라 넣는다. 남은 가로나 세로가 2 보다 작으면 영역을 없앤다(null).
    /// </summary>
    public static PixelRect? CleanRegion(PixelRect? region, SequenceSettings sequence)
    {
        if (region is not { } r) return null;
        var x = Math.Clamp(r.X, 0, sequence.Width);
        var y = Math.Clamp(r.Y, 0, sequence.Height);
        // The width is limited to what is left after x. For example, a sequence width of 1920 with
        // x 1900 allows at most 20.
        var width = Math.Clamp(r.Width, 0, sequence.Width - x);
        var height = Math.Clamp(r.Height, 0, sequence.Height - y);
        if (width < 2 || height < 2) return null;
        return new PixelRect(x, y, width, height);
    }

    /// <summary>트랙을 종류 순서로 놓고, 같은 종류 안에서는 원래 차례를 지킨다</summary>
    private static ImmutableArray<Track> OrderTracks(List<Track> tracks) =>
        [.. tracks.Select((track, index) => (track, index))
              .OrderBy(x => TrackKinds.Order(x.track.Kind)).ThenBy(x => x.index)
              .Select(x => x.track)];

    /// <summary>링크 묶음 계약에 맞지 않는 링크를 풀고, 푼 링크 id 를 차례대로 알린다</summary>
    public static Project DissolveBrokenLinks(Project project, out ImmutableArray<string> dissolved)
    {
        // 링크 id 가 있는 클립을 링크 id 별로 모은다
        var groups = ProjectQueries.AllClips(project).Select(t => t.Clip).OfType<MediaClip>()
            .Where(c => !string.IsNullOrEmpty(c.LinkId))
            .GroupBy(c => c.LinkId!, StringComparer.Ordinal);
        // 계약에 맞지 않는 묶음의 링크 id
        var broken = groups.Where(g => !IsValidLink([.. g]))
                           .Select(g => g.Key)
                           .ToHashSet(StringComparer.Ordinal);
        // The ids are sorted ordinally so the notices come out in a stable order.
        dissolved = [.. broken.Order(StringComparer.Ordinal)];
        if (broken.Count == 0) return project;
        var tracks = project.Tracks.Select(track =>
        {
            // Tracks without a broken link are returned unchanged, which keeps their instances.
            if (!track.Clips.Any(c => c is MediaClip m && m.LinkId is { } id && broken.Contains(id)))
                return track;
            return track with { Clips = [.. track.Clips.Select(c => c is MediaClip m && m.LinkId is { } id && broken.Contains(id) ? m with { LinkId = null } : c)] };
        });
        return project with { Tracks = [.. tracks] };
    }

    /// <summary>어떤 클립도 쓰지 않는 원본은 뺀다</summary>
    public static Project PruneSources(Project project)
    {
        var used = ProjectQueries.AllClips(project).Select(t => t.Clip).OfType<MediaClip>()
            .Select(c => c.SourceId).ToHashSet(StringComparer.Ordinal);
        // A source that no media clip references is removed, even when its id is valid.
        return project.Sources.All(s => used.Contains(s.Id))
            ? project
            : project with { Sources = [.. project.Sources.Where(s => used.Contains(s.Id))] };
    }

    /// <summary>경로에서 파일 이름만 — 빈 경로면 null</summary>
    private static string? FileName(string? path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        var slash = path.LastIndexOfAny(['/', '\\']);
        return slash < 0 ? path : path[(slash + 1)..];
    }
}
