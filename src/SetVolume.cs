namespace EVRARO.Editing;

/// <summary>소리 클립의 크기를 <b>dB</b>로 정한다 · 값은 <see cref="ProjectRules.CleanVolume"/>로 다듬고,
/// 같은 값이면 프로젝트를 그대로 돌린다.</summary>
public sealed record SetVolume(string ClipId, double Db) : EditCommand("볼륨 바꿈") {
    public override EditResult Apply(Project project) {
        if (project.FindClip(ClipId) is not AudioClip clip) return CommandHelpers.Refuse(project, "볼륨을 바꿀 소리 클립을 찾을 수 없습니다");
        // NaN or infinity is refused before cleaning.
        if (!double.IsFinite(Db)) return CommandHelpers.Refuse(project, "볼륨 값이 수가 아닙니다");
        double db = ProjectRules.CleanVolume(Db);
        // The comparison runs after cleaning, so inputs that clean to the current value make no
        // edit.
        if (db != clip.VolumeDb) return new EditResult(CommandHelpers.ReplaceClip(project, clip with { VolumeDb = db }));
        return new EditResult(project);
    }
}
