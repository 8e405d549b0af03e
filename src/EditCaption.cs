/*
 * Replaces a caption clip's text and look with cleaned copies, sized to the sequence's width and
 * height.
 */
namespace EVRARO.Editing;


/// <summary>자막의 글과 꾸밈을 한 벌로 고친다.</summary>
public sealed record EditCaption(string ClipId, string Text, CaptionLook Look)
    : EditCommand("자막 고침")
{
    /// <inheritdoc/>
    public override EditResult Apply(Project project)
    {
        // Both a missing id and a clip that is not a caption fail this pattern and are refused.
        if (ProjectQueries.FindClip(project, ClipId) is not CaptionClip was)
        {
            return CommandHelpers.Refuse(project, "자막을 찾을 수 없습니다");
        }
        var result = was with
        {
            Text = ProjectRules.CleanCaptionText(Text),
            Look = ProjectRules.CleanLook(Look, project.Sequence.Width, project.Sequence.Height),
        };
        // If cleaning leaves the clip equal to the old one, the original project is returned
        // rather than a replaced copy.
        return result == was
            ? new EditResult(project)
            : new EditResult(CommandHelpers.ReplaceClip(project, result));
    }
}
