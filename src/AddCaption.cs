/*
 * Defines the caption edit commands. Each Apply takes an immutable Project and returns an
 * EditResult. That result either carries a new project built with `with` copies, or comes from
 * CommandHelpers.Refuse with a message. When an edit would leave nothing changed, Apply returns
 * the same project. Timing is fitted to free room on the track: AddCaption asks Placement, and
 * SetCaptionTiming asks CaptionPlacing.Room.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace EVRARO.Editing;

/// <summary>자막을 더한다. 들어가는 자리가 다른 자막과 겹치면 비어 있는 틈으로 옮긴다.
/// 그 틈이 없으면 편집을 거절한다.</summary>
public sealed record AddCaption(string TrackId, long Start, long Length,
                  string Text, CaptionLook Look) : EditCommand("자막 더함")
{
    public override EditResult Apply(Project project)
    {
        var track = ProjectQueries.FindTrack(project, TrackId);
        // The track must exist and be of Subtitle kind; any other kind is refused like a missing
        // track.
        if (track == null || track.Kind != TrackKind.Subtitle)
            return CommandHelpers.Refuse(project, "자막 트랙을 찾을 수 없습니다");
        if (Length < 1)
            return CommandHelpers.Refuse(project, "자막 길이가 1 프레임보다 짧습니다");

        // Only this track's clips are passed in. The returned Start and Length are used as given,
        // so they may differ from the request; null means no gap fits.
        var spot = Placement.Place([track.Clips], Start, Length);
        if (spot == null)
            return CommandHelpers.Refuse(project, "자막을 놓을 자리가 없습니다 · 다른 자막 사이가 모자랍니다");

        // The same pool that hands out the new "c"-prefixed id later stamps the finished project.
        var pool = new IdPool(project);
        var caption = new CaptionClip
        {
            Id = pool.Take("c"),
            Name = ProjectRules.CaptionClipName,
            Start = spot.Value.Start,
            Length = spot.Value.Length,
            Text = ProjectRules.CleanCaptionText(Text),
            Look = ProjectRules.CleanLook(Look, project.Sequence.Width, project.Sequence.Height),
        };
        // The clips are re-sorted by Start after the add, so the track stays in time order.
        var next = project with
        {
            Tracks = project.Tracks.Replace(track, track with
            {
                Clips = [.. track.Clips.Add(caption).OrderBy(c => c.Start)],
            }),
        };
        return new EditResult(pool.Stamp(next));
    }
}

/// <summary>자막 한 장을 지운다.</summary>
public sealed record DeleteCaption(string ClipId) : EditCommand("자막 지움")
{
    public override EditResult Apply(Project project)
    {
        var found = ProjectQueries.Locate(project, ClipId);
        // A clip found under this id that is not a CaptionClip is refused the same way as a
        // missing one.
        if (found is not (var track, CaptionClip))
            return CommandHelpers.Refuse(project, "지울 자막을 찾을 수 없습니다");
        var next = project with
        {
            Tracks = project.Tracks.Replace(track, track with
            {
                Clips = track.Clips.Remove(found.Value.Clip),
            }),
        };
        return new EditResult(next);
    }
}

/// <summary>자막 글만 고친다. 딸린 묶음·위치·애니메이션은 그대로 둔다.</summary>
public sealed record SetCaptionText(string ClipId, string Text) : EditCommand("자막 글 고침")
{
    public override EditResult Apply(Project project)
    {
        if (ProjectQueries.FindClip(project, ClipId) is not CaptionClip caption)
            return CommandHelpers.Refuse(project, "자막을 찾을 수 없습니다");
        var text = ProjectRules.CleanCaptionText(Text);
        // The comparison uses the cleaned text, so input that cleans to the current text leaves
        // the project untouched.
        return text == caption.Text
            ? new EditResult(project)
            : new EditResult(CommandHelpers.ReplaceClip(project, caption with { Text = text }));
    }
}

/// <summary>자막 모양을 통째로 갈아끼운다. 글은 건드리지 않는다.
/// <paramref name="What"/>은 되돌리기 줄에 그대로 찍힌다.</summary>
public sealed record SetCaptionLook(string ClipId, CaptionLook Look, string What = "자막 모양 바꿈"
    ) : EditCommand(What)
{
    public override EditResult Apply(Project project)
    {
        if (ProjectQueries.FindClip(project, ClipId) is not CaptionClip caption)
            return CommandHelpers.Refuse(project, "자막을 찾을 수 없습니다");

        var look = ProjectRules.CleanLook(Look, project.Sequence.Width, project.Sequence.Height);
        // A cleaned look with no Extra keeps the caption's existing Extra, so replacing the look
        // does not drop it.
        if (look.Extra == null && caption.Look.Extra is { } extra)
            look = look with { Extra = extra };

        return look == caption.Look
            ? new EditResult(project)
            : new EditResult(CommandHelpers.ReplaceClip(project, caption with { Look = look }));
    }
}

/// <summary>자막 한 장의 자리를 옮긴다. 이웃 자막 사이의 틈을 넘지 않게 맞춘다.</summary>
public sealed record SetCaptionTiming(string ClipId, long Start, long Length, string What = "자막 시각 바꿈"
    ) : EditCommand(What)
{
    public override EditResult Apply(Project project)
    {
        var found = ProjectQueries.Locate(project, ClipId);
        if (found is not (var track, CaptionClip caption))
            return CommandHelpers.Refuse(project, "자막을 찾을 수 없습니다");
        if (Length < 1)
            return CommandHelpers.Refuse(project, "자막 길이가 1 프레임보다 짧습니다");

        // groupStart and groupEnd bound the span this caption may occupy among its neighbours on
        // the track.
        var (groupStart, groupEnd) = CaptionPlacing.Room(track.Clips, caption);

        long nextStart, nextLength;
        // An unchanged length means a move. With room 100..200, length 30 and Start 190, the
        // caption lands at 170. If the room is only 100..120, the length shrinks to 20 and Start
        // becomes 100.
        if (Length == caption.Length)
        {
            // 같은 길이로 옮기면 이웃 사이로 미끄러진다
            nextLength = Math.Min(Length, Math.Max(1, groupEnd - groupStart));
            nextStart = Math.Clamp(Start, groupStart, Math.Max(groupStart, groupEnd - nextLength));
        }
        else
        {
            // 살짝 건드린 손잡이 하나가 자막 전체를 이웃 칸으로 밀어내지 않는다.
            // 출점이 입점을 넘지 않는 선까지만 늘고·줄어든다.
            nextStart = Math.Clamp(Start, groupStart, Math.Max(groupStart, groupEnd - 1));
            nextLength = Math.Clamp(Start + Length - nextStart, 1, Math.Max(1, groupEnd - nextStart));
        }

        if (nextStart == caption.Start && nextLength == caption.Length)
            return new EditResult(project);
        return new EditResult(CommandHelpers.ReplaceClip(project,
                              caption with { Start = nextStart, Length = nextLength }));
    }
}

/// <summary>이 영상의 자막 글꼴을 정한다.</summary>
public sealed record SetCaptionFont(string Font) : EditCommand("자막 글꼴 바꿈")
{
    public override EditResult Apply(Project project)
    {
        // Blank input falls back to DefaultFont. The length limit is checked on the trimmed name.
        var cleaned = string.IsNullOrWhiteSpace(Font) ? ProjectRules.DefaultFont : Font.Trim();
        if (cleaned.Length > ProjectRules.MaxCaptionFontLength)
            return CommandHelpers.Refuse(project, "글꼴 이름이 너무 깁니다");
        return cleaned == project.CaptionFont
            ? new EditResult(project)
            : new EditResult(project with { CaptionFont = cleaned });
    }
}
