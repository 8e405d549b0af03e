namespace EVRARO.Editing;

/// <summary>클립을 여러 개 붙여 넣음 · 미리 떠 온 복사본은 그대로 둠</summary>
public sealed record PasteClips(IReadOnlyList<CopiedClip> Clips, long At) : EditCommand("클립 붙여넣음")
{
    public override EditResult Apply(Project project)
    {
        var clips = Clips?.Where(c => c?.Clip != null && c.Clip.Length >= 1
            && TrackKinds.IsKnown(c.Kind) && TrackKinds.ClipType(c.Kind).IsInstanceOfType(c.Clip)).ToList()
            ?? new List<CopiedClip>();
        if (clips.Count == 0) return CommandHelpers.Refuse(project, "붙일 클립이 없습니다");
        var ids = new IdPool(project);
        var p = project;

        // 붙일 트랙을 마련하고, 다른 프로젝트에서 온 클립의 원본을 제 프로젝트에 들입니다 · 잡을 수 없는 원본의 클립은 붙이지 않습니다
        var srcMap = new Dictionary<string, string>(StringComparer.Ordinal);
        var adds = new List<(string TrackId, Clip Clip)>();
        foreach (var c in clips)
        {
            // The index limit of 8 per kind is checked before any track is created, which matches
            // the cap in AddTrack.
            if (c.TrackIndex is < 0 or >= TrackKinds.MaxPerKind) return CommandHelpers.Refuse(project, "트랙은 종류마다 8개까지입니다");
            p = CommandHelpers.EnsureTrack(p, c.Kind, c.TrackIndex, ids, out var track);
            if (track == null) return CommandHelpers.Refuse(project, "붙일 트랙을 만들 수 없습니다");
            Clip clip = c.Clip;
            if (c.Clip is MediaClip mc)
            {
                // Each source id is included once; every later clip from the same source reuses
                // the id it was given.
                if (!srcMap.TryGetValue(mc.SourceId, out var newId))
                {
                    // A source already in this project is preferred over the copied one; an id names a
                    // source only within its own project, so a copy from elsewhere under the same id
                    // is another file and comes in as one.
                    var own = ProjectQueries.FindSource(p, mc.SourceId);
                    var src = own != null && (c.Source == null || own == c.Source || CommandHelpers.SamePath(own.AbsolutePath, c.Source.AbsolutePath))
                        ? own : c.Source is { } copied ? copied with { Id = "" } : null;
                    if (src == null) return CommandHelpers.Refuse(project, "원본을 찾을 수 없어 붙이지 못했습니다 · " + mc.Name);
                    p = CommandHelpers.IncludeSource(p, src, ids, out var included);
                    srcMap[mc.SourceId] = newId = included.Id;
                }
                clip = mc with { SourceId = newId };
            }
            adds.Add((track.Id, clip));
        }

        var lanes = new Dictionary<string, IReadOnlyList<Clip>>(StringComparer.Ordinal);
        foreach (var trackId in adds.Select(x => x.TrackId).Distinct())
            lanes[trackId] = ProjectQueries.FindTrack(p, trackId).Clips;

        // 붙일 클립 묶음 전체의 자리를 먼저 한 번에 정합니다
        long first = adds.Min(x => x.Clip.Start);
        // Shifts the whole group by one amount so the clips keep their spacing; the requested
        // offset is the target (negative At counts as 0) minus the earliest start, e.g. At 100
        // with first start 40 asks for +60, and FitGroup may return a different shift.
        long delta = Placement.FitGroup([.. adds.Select(x => (lanes[x.TrackId], x.Clip.Start))], Math.Max(0, At) - first);
        // 짝짓기는 새로 붙인 클립 사이에서만 되살립니다
        var links = adds.Where(x => x.Clip is MediaClip m && m.LinkId != null)
            .GroupBy(x => ((MediaClip)x.Clip).LinkId!, StringComparer.Ordinal)
            .Where(g => ProjectRules.IsValidLink(g.Select(x => (MediaClip)x.Clip).ToList()))
            .ToDictionary(g => g.Key, g => g.Select(x => x.Clip).ToList(), StringComparer.Ordinal);
        // 짝지은 클립은 모두 같은 길이로 놓입니다
        var lengthOf = new Dictionary<Clip, long>(ReferenceEqualityComparer.Instance);
        foreach (var a in adds)
        {
            // Members of a link group are filled in together, so later members are skipped here.
            if (lengthOf.ContainsKey(a.Clip)) continue;
            // Linked clips take one shared length, so each link group is sized once; a clip
            // outside a surviving link is sized alone.
            var members = a.Clip is MediaClip m && m.LinkId is { } link && links.TryGetValue(link, out var l)
                ? adds.Where(x => l.Contains(x.Clip)).ToList() : new List<(string TrackId, Clip Clip)> { a };
            // 짝 가운데 가장 짧게 들어가는 길이로 모두 맞춥니다
            var want = members.Min(x => Placement.Clamp(lanes[x.TrackId], x.Clip.Start + delta, x.Clip.Length));
            // A length below one frame means some member has no room, so the whole paste is
            // refused and the original project is returned unchanged.
            if (want < 1) return CommandHelpers.Refuse(project, "그 자리에는 붙일 수 없습니다 · 다른 클립 사이가 모자랍니다");
            foreach (var member in members) lengthOf[member.Clip] = want;
        }
        var fresh = new Dictionary<string, string>(StringComparer.Ordinal);
        var edits = new TrackEdits(p);
        foreach (var (trackId, orig) in adds)
        {
            var length = lengthOf[orig];
            var clip = orig with { Id = ids.Take("c"), Start = orig.Start + delta, Length = length };
            if (clip is MediaClip m)
            {
                string? link = null;
                // 살아남은 짝마다 새 짝 번호를 한 번 만듭니다 · 짝이 없는 클립은 짝을 풉니다
                if (m.LinkId is { } l && links.ContainsKey(l) && !fresh.TryGetValue(l, out link)) fresh[l] = link = ids.Take("L");
                clip = m with { LinkId = link };
            }
            // Only shortened clips go through effect fitting; clips that kept their copied length
            // keep their effects as copied.
            if (length != orig.Length) clip = ClipEffects.FitToLength(clip); // 길이가 바뀐 클립은 효과를 그 길이에 맞춥니다
            edits[trackId].Add(clip);
        }
        p = ProjectRules.DissolveBrokenLinks(edits.Apply(p), out _);
        return new(ids.Stamp(p));
    }
}

/// <summary>원본을 다시 이음 · 가리키는 모든 클립이 이제 새 파일을 씁니다</summary>
public sealed record RelinkSource(string SourceId, MediaSource Replacement) : EditCommand("원본 다시 이음")
{
    public override EditResult Apply(Project project)
    {
        var source = ProjectQueries.FindSource(project, SourceId);
        if (source == null) return CommandHelpers.Refuse(project, "원본을 찾을 수 없습니다");
        if (Replacement == null || string.IsNullOrEmpty(Replacement.ResolvedPath)) return CommandHelpers.Refuse(project, "다시 이을 파일이 없습니다");
        // 새 파일은 원본의 Id를 이어 받으므로, 그것을 가리키는 클립이 그대로 새 파일을 씁니다
        var candidate = Replacement with { Id = source.Id, Path = null, AbsolutePath = Replacement.ResolvedPath, Extra = Replacement.Extra ?? source.Extra };

        // 붙은 클립의 구간과 종류가 새 파일에 들어맞는지 부터 살핍니다
        long frames = ProjectQueries.SourceFrames(project, candidate);
        foreach (var (_, clip) in ProjectQueries.AllClips(project))
            if (clip is MediaClip m && m.SourceId == source.Id)
            {
                // In plus Length is the last source frame a clip uses; it must not go past the new
                // file's frame count.
                if (m.In + m.Length > frames) return CommandHelpers.Refuse(project, "새 파일이 클립보다 짧습니다 · " + Replacement.Name);
                if (clip is VideoClip && !candidate.HasVideo) return CommandHelpers.Refuse(project, "새 파일에 그림이 없습니다 · " + Replacement.Name);
                if (clip is AudioClip && !candidate.HasAudio) return CommandHelpers.Refuse(project, "새 파일에 소리가 없습니다 · " + Replacement.Name);
            }
        // 경로 말고 달라진 것이 없으면 프로젝트를 그대로 둡니다
        var moved = candidate with { Path = source.Path, AbsolutePath = source.AbsolutePath };
        if (moved == source) return new(project);
        return new(project with { Sources = project.Sources.Replace(source, candidate) });
    }
}

/// <summary>트랙을 더함 · 해당 종류의 끝에</summary>
public sealed record AddTrack(TrackKind Kind) : EditCommand("트랙 더함")
{
    public override EditResult Apply(Project project)
    {
        if (!TrackKinds.IsKnown(Kind)) return CommandHelpers.Refuse(project, "알 수 없는 트랙 종류입니다");
        if (ProjectQueries.TracksOf(project, Kind).Length >= TrackKinds.MaxPerKind) return CommandHelpers.Refuse(project, "트랙은 종류마다 8개까지입니다");
        var ids = new IdPool(project);
        project = CommandHelpers.AppendTrack(project, Kind, ids, out _);
        return new(ids.Stamp(project));
    }
}

/// <summary>트랙을 지움 · 첫 트랙은 지우지 않습니다</summary>
public sealed record RemoveTrack(string TrackId) : EditCommand("트랙 뺌")
{
    public override EditResult Apply(Project project)
    {
        var track = ProjectQueries.FindTrack(project, TrackId);
        if (track == null) return CommandHelpers.Refuse(project, "트랙을 찾을 수 없습니다");
        // Index 0 is the first track, which must stay.
        if (ProjectQueries.IndexOf(project, track.Id) == 0) return CommandHelpers.Refuse(project, $"첫 트랙({TrackKinds.Label(track.Kind, 0)})은 지울 수 없습니다");
        project = project with { Tracks = project.Tracks.Remove(track) };
        // 짝이 깨진 클립은 짝을 풀고, 쓰이지 않는 원본을 거둡니다
        return new(ProjectRules.PruneSources(ProjectRules.DissolveBrokenLinks(project, out _)));
    }
}
