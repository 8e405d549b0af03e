namespace EVRARO.Editing;

/// <summary>루프 재생 범위를 <b>모두</b> 바꾼다(In·Out 함께, 둘은 한 쌍) — 같은 모양의 <see cref="SetMarks"/> 가 짝
/// 명령이다. 음수는 0 으로 당기고, 끝이 시작보다 앞이거나 같으면 거절한다.</summary>
public sealed record SetLoopRange(long? In, long? Out) : EditCommand("선택 범위 바꿈")
{
    public override EditResult Apply(Project project)
    {
        long? a = In is { } vi ? Math.Max(0, vi) : null;
        long? b = Out is { } vo ? Math.Max(0, vo) : null;

        // Equal ends are refused too: In 10, Out 10 is an empty loop.
        if (a is { } x && b is { } y && y <= x) return CommandHelpers.Refuse(project, "선택 범위 끝이 시작보다 앞입니다");

        // Only LoopIn and LoopOut change; the export In and Out marks are kept.
        var m = project.Marks with { LoopIn = a, LoopOut = b };

        return m == project.Marks ? new(project) : new(project with { Marks = m });
    }
}
