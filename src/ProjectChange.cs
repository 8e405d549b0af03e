namespace EVRARO.Editing;

/// <summary>프로젝트가 손을 거칠 때 남기는 발자국.</summary>
public sealed record ProjectChange(Project Before, Project After, string Label, bool IsPreview, ProjectChangeKind Kind);

/// <summary>어떤 손이 프로젝트를 바꿨는가.</summary>
public enum ProjectChangeKind { Edit, Undo, Redo }
