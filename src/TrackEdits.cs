namespace EVRARO.Editing;

/// <summary>
/// 트랙별 클립 목록을 처음 건드릴 때 한 번만 복사해 두고 고친 뒤,
/// <see cref="Apply"/>로 고친 트랙만 프로젝트에 갈아 끼운다.
/// </summary>
internal sealed class TrackEdits {
    private Project _project;
    private readonly Dictionary<string, List<Clip>> _lists;
    /// <summary>
    /// Track ids are compared ordinally.
    /// </summary>
    public TrackEdits (Project project) { _project = project; _lists = new Dictionary<string, List<Clip>>(StringComparer.Ordinal); }

    public List<Clip> this[string trackId] {
        get {
            if (_lists.TryGetValue(trackId, out List<Clip>? list)) return list;
            // An unknown track id throws, because edits against a missing track have nowhere to
            // go.
            Track track = _project.FindTrack(trackId) ?? throw new InvalidOperationException("트랙이 없습니다 · " + trackId);
            // Copies on first access only; later reads return the same list, so edits build up
            // across calls.
            List<Clip> copy = [.. track.Clips];
            _lists[trackId] = copy;
            return copy;
        }
    }

    public void Remove (string trackId, string clipId) { this[trackId].RemoveAll(c => c.Id == clipId); }

    /// <summary>트랙별로 묶어 한 번에 들어낸다.</summary>
    public void RemoveMany (IEnumerable<(Track track, Clip clip)> clips) {
        foreach (var byTrack in clips.GroupBy(x => x.track.Id, StringComparer.Ordinal)) {
            HashSet<string> ids = byTrack.Select(x => x.clip.Id).ToHashSet(StringComparer.Ordinal);
            // Unknown clip ids are silently ignored.
            this[byTrack.Key].RemoveAll(c => ids.Contains(c.Id));
        }
    }
    public void Replace (string trackId, Clip clip) {
        List<Clip> l = this[trackId];
        int i = l.FindIndex(c => c.Id == clip.Id);
        // A clip not yet on the track is appended; Apply re-sorts by start.
        if (i >= 0) l[i] = clip; else l.Add(clip);
    }

    /// <summary>고친 트랙만 갈아 끼운 프로젝트를 돌린다(건드리지 않은 트랙은 그대로).</summary>
    public Project Apply (Project target) => CommandHelpers.WithClips(target, _lists);
}
