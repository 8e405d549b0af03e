using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EVRARO.Editing;

/// <summary>
/// 한 트랙 · 쌓인 층(renderOrder)대로의 클립들.
///
/// <para>
/// <b>클립은 트랙의 속성이다</b> — <c>Clips</c>가 곧 이 트랙의 클립 목록이고,
/// 이동·복사는 다른 트랙으로 <i>옮겨 담는</i> 일이지 보이던 리스트에서 숨기는 일이 아니다.
/// </para>
/// </summary>
public sealed record Track
{
    public string Id { get; init; } = "";
    public TrackKind Kind { get; init; }
    public string Name { get; init; } = "";
    /// <summary>끄면 출력에서 빠진다(미리보기는 흐리게 표시한다).</summary>
    public bool Enabled { get; init; } = true;

    /// <summary>층 순서.</summary>
    public ImmutableArray<Clip> Clips { get; init; } = [];

    /// <summary>
    /// 이 트랙 종류의 클립이 아닌 항목.
    ///
    /// <para>
    /// 쓰기에는 참가하지 않는다.
    /// </para>
    /// </summary>
    [JsonIgnore]
    public ImmutableArray<string> UnknownClips { get; init; } = [];

    /// <summary>모르는 키 그대로 보관한다.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
}

/// <summary>
/// 트랙 종류 한 줄 — 화면에 올리는 순서, 라벨 글자, 화면에 보이는 이름, 담는 클립 종류를 한곳에 모은다.
///
/// <para>
/// 값을 하나로 모음으로써, 종류를 더하면 이 한 줄만 늘어나고 나머지는 따라오도록 한다.
/// </para>
/// </summary>
public static class TrackKinds
{
    /// <summary>종류 하나당 상한.</summary>
    public const int MaxPerKind = 8;

    /// <summary>이름 최대 글자수 — 트랙 칸의 이름표에 들어간다.</summary>
    public const int MaxNameLength = 40;

    private static Info? Find(TrackKind kind)
    {
        foreach (var info in Table)
        {
            if (info.Kind == kind) return info;
        }
        return null;
    }

    /// <summary>종류 하나의 값.</summary>
    public static ITrackKind Get(TrackKind kind)
    {
        // Throws rather than returning null, so callers may dereference the result; use IsKnown or
        // RoleOf to test first.
        return Find(kind) ?? throw new ArgumentOutOfRangeException(nameof(kind), kind, "알 수 없는 트랙 종류입니다");
    }

    public static bool IsKnown(TrackKind kind) => Find(kind) is not null;

    /// <summary>
    /// 이 종류의 역할 — 한 트랙에는 한 역할만 담긴다. 표에 없는 종류면 <c>null</c>.
    /// </summary>
    public static TrackRole? RoleOf(TrackKind kind) => Find(kind)?.Role;

    /// <summary>
    /// 이 종류 이름의 camelCase 형태.
    /// </summary>
    public static string FileName(TrackKind kind)
    {
        // Converts the enum member name with the System.Text.Json camelCase policy, so Video
        // becomes "video"; a renamed enum member changes this string.
        return JsonNamingPolicy.CamelCase.ConvertName(kind.ToString());
    }

    /// <summary>표 안에서의 순서 — 표에 없는 종류면 표 길이.</summary>
    public static int Order(TrackKind kind)
    {
        for (var i = 0; i < Table.Length; i++)
        {
            // The index follows the array order of the table, not ScreenOrder; unknown kinds sort
            // after every known one because they get Table.Length.
            if (Table[i].Kind == kind) return i;
        }
        return Table.Length;
    }

    /// <summary>트랙 종류 하나에 딸린 자료 한 줄.</summary>
    private sealed record Info(TrackKind Kind, string Letter, string BaseName, string Name, Type ClipType, int ScreenOrder, TrackRole Role) : ITrackKind;

    /// <summary>종류별 라벨 글자, 기본 이름, 화면 이름, 클립 타입, 화면 순서, 역할.</summary>
    private static readonly Info[] Table =
    [
        new(TrackKind.Video, "V", "Video", "영상", typeof(VideoClip), 1, TrackRole.Picture),
        new(TrackKind.Audio, "A", "Audio", "소리", typeof(AudioClip), 2, TrackRole.Sound),
        new(TrackKind.Subtitle, "T", "Subtitle", "자막", typeof(CaptionClip), 0, TrackRole.Text),
    ];

    /// <summary>표 순서대로의 모든 종류.</summary>
    public static ImmutableArray<TrackKind> All { get; } = [.. Table.Select(i => i.Kind)];

    /// <summary>화면에 올라가는 순서 — 위에서부터 자막/정보 → 영상 → 소리.</summary>
    public static ImmutableArray<TrackKind> OnScreen { get; } = [.. Table.OrderBy(i => i.ScreenOrder).Select(i => i.Kind)];

    /// <summary>화면의 트랙 라벨 한 줄 — <c>V1</c>, <c>V2</c>, <c>A1</c>…</summary>
    public static string Label(TrackKind kind, int index)
    {
        // The label number is one-based: index 0 of Video gives "V1". Unknown kinds get "?"
        // instead of throwing.
        return (Find(kind)?.Letter ?? "?") + (index + 1);
    }

    /// <summary>
    /// 새로 만든 트랙의 기본 이름 — 영상은 <c>Video 1</c>, <c>Video 2</c>, 소리·자막도 같다.
    /// </summary>
    public static string DefaultName(TrackKind kind, int index)
    {
        // Index 1 of Audio gives "Audio 2"; an unknown kind falls back to "Track 2".
        return (Find(kind)?.BaseName ?? "Track") + $" {index + 1}";
    }

    /// <summary>종류의 화면 이름 — "영상"/"소리"/"자막".</summary>
    public static string Name(TrackKind kind) => Find(kind)?.Name ?? "트랙";

    /// <summary>
    /// 이 클립이 놓일 트랙 종류.
    /// </summary>
    public static bool TryOf(Clip clip, out TrackKind kind)
    {
        ArgumentNullException.ThrowIfNull(clip);
        foreach (var info in Table)
        {
            // IsInstanceOfType also matches subclasses, so the first table row whose clip type
            // fits wins; a clip type deriving from two listed types would take the earlier row.
            if (info.ClipType.IsInstanceOfType(clip))
            {
                kind = info.Kind;
                return true;
            }
        }
        // On failure the out value is Subtitle only to satisfy the out rule; callers must check
        // the return value.
        kind = TrackKind.Subtitle;
        return false;
    }

    public static TrackKind Of(Clip clip)
    {
        return TryOf(clip, out var kind) ? kind : throw new ArgumentException("알 수 없는 클립 종류입니다 · " + clip.GetType().Name, nameof(clip));
    }

    /// <summary>종류가 받아들이는 클립 타입.</summary>
    public static Type ClipType(TrackKind kind) => Get(kind).ClipType;
}
