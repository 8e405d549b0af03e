namespace EVRARO.Editing;

/// <summary>프로젝트가 손을 거칠 때 남기는 발자국.</summary>
public sealed record ProjectChange(Project Before, Project After, string Label, bool IsPreview, ProjectChangeKind Kind);
