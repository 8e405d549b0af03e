namespace EVRARO.Editing;

/// <summary>명령이 돌려주는 결과 · 거부는 이유와 함께 돌아온다(조용히 삼키지 않음).</summary>
public sealed record EditResult(Project Project, string? Refusal = null) {
    /// <summary>
    /// Any non-null reason, even an empty one, counts as a refusal.
    /// </summary>
    public bool Refused => Refusal != null;
}

/// <summary>편집의 최소 실행 단위 — 자료(<see cref="Project"/>)만 받아 새 자료 묶음 하나를 돌린다.</summary>
public abstract record EditCommand(string Label) {
    /// <summary>한 행으로 묶을 때 같은 값을 붙인다(긁기의 조각 호출은 한 번의 행으로).</summary>
    public string? MergeKey { get; init; }

    public abstract EditResult Apply(Project project);
}
