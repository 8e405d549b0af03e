using System.Collections.Concurrent;
using System.Collections.Immutable;

namespace EVRARO.Editing;

/// <summary>
/// 명령들(갈래별 partial) 사이에서 쓰이는 짧은 도우미들. 갈래 파일은 같은 네임스페이스를 나눠 쓰니
/// 이런 도우미를 다른 파일에 또 두지 않는다.
/// </summary>
internal static class CommandHelpers {
    /// <summary>형식대로만 바뀌는 명령이 제 할 일을 못 할 때 돌리는 응답.</summary>
    public static EditResult Refuse (Project project, string why)
        => new(project, why);

    /// <summary>건드린 트랙의 클립 목록만 앞서 벌려 둔 자리로 갈아 끼운다.</summary>
    public static Project WithClips (Project project, IReadOnlyDictionary<string, List<Clip>> changed) {
        // An empty change set returns the same instance, so callers can detect "no edit" by
        // reference.
        if (changed.Count == 0) return project;
        var tracks = project.Tracks.ToBuilder();
        for (int i = 0; i < tracks.Count; i++) {
            // Tracks not named in the change set keep their existing clip array untouched.
            if (!changed.TryGetValue(tracks[i].Id, out List<Clip>? clips)) continue;
            // Lists arrive in edit order (appends go to the end), so each changed track is
            // re-sorted by start here.
            tracks[i] = tracks[i] with {
                Clips = clips.OrderBy(c => c.Start).ToImmutableArray(),
            };
        }
        return project with { Tracks = tracks.ToImmutable() };
    }

    /// <summary>클립 하나를 제자리 자리에서 바꾸고 시작이 옮으면 다시 놓는다.</summary>
    public static Project ReplaceClip (Project project, Clip updated) {
        for (int i = 0; i < project.Tracks.Length; i++) {
            ImmutableArray<Clip> clips = project.Tracks[i].Clips;
            for (int j = 0; j < clips.Length; j++) {
                if (clips[j].Id != updated.Id) continue;
                // Passing the very same clip instance is a no-op and returns the original project.
                if (ReferenceEquals(clips[j], updated)) return project;
                ImmutableArray<Clip> next = clips.SetItem(j, updated);
                // Re-sort only when the start moved; a same-start change keeps the existing order.
                if (updated.Start != clips[j].Start)
                    next = next.OrderBy(x => x.Start).ToImmutableArray();
                return project with { Tracks = project.Tracks.SetItem(i, project.Tracks[i] with { Clips = next }) };
            }
        }
        // An unknown clip id leaves the project unchanged rather than failing.
        return project;
    }
    /// <summary>같은 갈래의 맨 뒤에 트랙을 잇는다 · 한 대씩 들어온 트랙은 보이는 차례로 묶이고,
    /// <paramref name="track"/>에 새 트랙이 돌아온다.</summary>
    public static Project AppendTrack (Project project, TrackKind kind, IdPool ids, out Track track) {
        // anchor ends at the last track of this kind, so the new track lands directly after it;
        // with none, it goes at the very end.
        int forKind = 0, anchor = -1;
        for (int i = 0; i < project.Tracks.Length; i++)
            if (project.Tracks[i].Kind == kind) { forKind++; anchor = i; }
        // forKind counts existing tracks of the kind before the add, e.g. two audio tracks give
        // the new one count 2 for its default name.
        track = new Track { Id = ids.Take("t"), Kind = kind, Name = TrackKinds.DefaultName(kind, forKind) };
        return project with { Tracks = project.Tracks.Insert(anchor >= 0 ? anchor + 1 : project.Tracks.Length, track) };
    }

    /// <summary>인덱스 <paramref name="index"/>의 트랙 하나(없으면 만든)의 클립을 한 번에 고치고,
    /// <paramref name="track"/>에 그 트랙이 돌아온다(만들지 못했으면 빈다).
    /// index는 0~7 — 번호 대신 자리를 갈래와 섞어 세지 않는다: 영상·소리만 새로 있는 프로젝트에
    /// 소리 ‘첫’ 명령이 맨 위 영상 트랙을 고르면 안 된다. <see cref="TrackResolver"/>가 같은 자리 규칙을 가진다.</summary>
    public static Project EnsureTrack (
        Project project, TrackKind kind, int index, IdPool ids, out Track? track) {
        track = ProjectQueries.TrackAt(project, kind, index);
        // Indices outside 0..7 are never created; track stays null and the project is returned as
        // is.
        if (track != null || index < 0 || index >= TrackKinds.MaxPerKind) return project;
        Project working = project;
        while (working.TracksOf(kind).Length <= index) working = AppendTrack(working, kind, ids, out _);
        track = ProjectQueries.TrackAt(working, kind, index);
        return working;
    }

    /// <summary>자원을 들인다 · 같은 Id나 같은 on-disk 경로(PathCompare로 비교)의 자원이 이미 있으면 그것을,
    /// 없으면 새 Id를 칠해 더한 원본을 <paramref name="included"/>에 돌린다.</summary>
    public static Project IncludeSource (
        Project project, MediaSource source, IdPool ids, out MediaSource included) {
        // An empty or missing Id skips the Id lookup and goes straight to the path match.
        if (!string.IsNullOrEmpty(source.Id)) {
            MediaSource? known = ProjectQueries.FindSource(project, source.Id);
            if (known != null) { included = known; return project; }
        }
        // The resolved path wins over the stored absolute path, on both sides of the comparison.
        string path = source.ResolvedPath ?? source.AbsolutePath;
        foreach (MediaSource s in project.Sources)
            if (SamePath(s.ResolvedPath ?? s.AbsolutePath, path)) { included = s; return project; }
        // Only a genuinely new source receives a fresh Id; a match returns the existing entry and
        // the project unchanged.
        included = source with { Id = ids.Take("s") };
        return project with { Sources = project.Sources.Add(included) };
    }

    /// <summary>같은 자리인가 (OS 규칙의 대소문자 · 구분자 같음 — AX.PathCompare).</summary>
    public static bool SamePath (string a, string b) => PathCompare.Same(a, b);
    /// <summary>건드리는 집합 안의 클립이 든 연결 묶음을 푼다 · 남이 든 묶음(밖의 쌍)은 그대로 — 짝은 서로만 안다.</summary>
    public static Project DetachFromGroups (Project project, ISet<string> touched) {
        // Collects link groups that also hold a clip outside the touched set.
        var mixed = new HashSet<string>(StringComparer.Ordinal);
        foreach ((Track _, Clip c) in project.AllClips())
            if (c is MediaClip { LinkId: { } l } && !touched.Contains(c.Id)) mixed.Add(l);
        // Materialised with ToList because the loop reassigns project while it iterates.
        foreach (Clip c in project.AllClips().Select(x => x.Clip)
                 .Where(c => touched.Contains(c.Id) && c is MediaClip { LinkId: { } l } && mixed.Contains(l)).ToList())
            project = ReplaceClip(project, ((MediaClip)c) with { LinkId = null });
        return project;
    }

    /// <summary>연결된 미디어 짝(클립에 LinkId)이 서로 다른 초만큼 움직이면 거부 이유를 돌린다.
    /// 짝이 모두 같은 초만큼 움직이면 null.</summary>
    public static string? CheckLinkedShifts (Project project, IReadOnlyDictionary<string, long> shifts) {
        foreach (IGrouping<string, MediaClip> pair
                 in project.AllClips().Select(x => x.Clip).OfType<MediaClip>().Where(c => c.LinkId != null)
                     .GroupBy(c => c.LinkId!, StringComparer.Ordinal)) {
            // A clip missing from shifts counts as 0, so moving one side of a pair while the other
            // stays put is refused.
            if (pair.Select(c => shifts.GetValueOrDefault(c.Id)).Distinct().Count() > 1)
                return "링크된 짝이 다른 트랙에 있어 함께 당겨지지 않습니다 · 짝도 함께 고르거나 링크를 푸세요";
        }
        return null;
    }

    /// <summary>클립별 이동량만큼 시작 초를 옮긴다(갈래 안에서 비껴 놓는 건 앵커가 맡는다).</summary>
    public static Project ShiftClips (Project project, IReadOnlyDictionary<string, long> shifts) {
        // An empty shift map returns the same project instance.
        if (shifts.Count == 0) return project;
        var tracks = project.Tracks.ToBuilder();
        for (int t = 0; t < tracks.Count; t++) {
            Track track = tracks[t];
            // Tracks holding none of the shifted clips are skipped and keep their array.
            if (!track.Clips.Any(c => shifts.ContainsKey(c.Id))) continue;
            tracks[t] = track with {
                Clips = track.Clips.Select(c => shifts.TryGetValue(c.Id, out long s) && s != 0
                    ? c with { Start = c.Start + s } : c).OrderBy(c => c.Start).ToImmutableArray(),
            };
        }
        return project with { Tracks = tracks.ToImmutable() };
    }


    /// <summary>클립 손잡이 키프레임을 밀어 옮긴다.</summary>
    public static Transform ShiftKeys (Transform transform, long by) => ClipEffects.ShiftKeys(transform, by);
    /// <summary>클립 바로 앞에서 끝나는 자리(없으면 첫 자리).</summary>
    public static long PreviousEnd (Track track, Clip clip) => track.Clips
        .Where(o => o.Id != clip.Id && o.End <= clip.Start).Select(o => o.End).DefaultIfEmpty(0).Max();

    /// <summary>클립 바로 뒤를 막는 다음 클립의 시작(없으면 null).</summary>
    public static long? NextStart (Track track, Clip clip) {
        long? next = null;
        foreach (Clip o in track.Clips)
            if (o.Id != clip.Id && o.Start >= clip.End && (next == null || o.Start < next))
                next = o.Start;
        return next;
    }
}
