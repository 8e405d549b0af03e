
namespace EVRARO.Editing;

/// <summary>크롭 영역을 바꾼다. null 이면 크롭이 없다. 주어진 영역은 시퀀스에 맞춰 다듬고, 너무 작거나 화면 밖이면
/// 거절한다. 해상도는 이 명령이 건드리지 않는다.</summary>
public sealed record SetOutputRegion(PixelRect? Region) : EditCommand("크롭 영역 바꿈")
{
    public override EditResult Apply(Project project)
    {
        PixelRect? clean = null;

        if (Region is { })
        {
            // A null result from the cleaning means too small or off screen, not no crop.
            clean = ProjectRules.CleanRegion(Region, project.Sequence);

            if (clean is not { }) return CommandHelpers.Refuse(project, "크롭 영역이 너무 작거나 화면 밖입니다");
        }

        // Clearing to null when already null returns the project as is.
        return project.Output.Region == clean ? new(project)
            : new(project with { Output = project.Output with { Region = clean } });
    }
}
