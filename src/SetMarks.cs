namespace EVRARO.Editing;

/// <summary>보낼 구간을 <b>모두</b> 바꾼다(In·Out 함께, 둘은 한 쌍). 음수는 0 으로 당기고, 끝이 시작보다 앞이거나
/// 같으면 거절한다. 바뀐 것이 없으면 편집을 그대로 돌려준다.</summary>
public sealed record SetMarks(long? In, long? Out) : EditCommand("구간 바꿈")
{
    public override EditResult Apply(Project project)
    {
        // Negative input clamps to 0, so In -5 becomes 0; null keeps that side unset.
        long? a = In is { } vi ? Math.Max(0, vi) : null;
        long? b = Out is { } vo ? Math.Max(0, vo) : null;

        if (a is { } x && b is { } y && y <= x) return CommandHelpers.Refuse(project, "구간 끝이 시작보다 앞입니다");

        var m = project.Marks with { In = a, Out = b };

        // An unchanged pair returns the same project, so no new state is produced.
        return m == project.Marks ? new(project) : new(project with { Marks = m });
    }
}
