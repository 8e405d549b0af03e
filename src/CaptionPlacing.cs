namespace EVRARO.Editing;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>자막을 놓을 자리.</summary>
public static class CaptionPlacing
{
    /// <summary>더 길게 하라는 말이 없을 때의 김, 초.</summary>
    public const double DefaultSeconds = 3;

    /// <summary>
    /// 모니터 좌표가 자막의 앵커(화면 가운데 아래쪽)와 같은 곳에 오도록 한 모양.
    /// 색·테두리·불투명도·정렬은 앞선 자막을 따른다.
    /// scale 은 미리보기가 웹 보기에서 모니터로 옮긴 배율이라, 그리지 않은 채는 1 이다.
    /// </summary>
    public static CaptionLook NewLook(
        IReadOnlyList<Clip>? taken, long start, int width, int height, double scale = 1)
    {
        // The style comes from the latest caption starting at or before the new start. If there is
        // none, the first caption in list order is used, and with no captions at all the default
        // look applies.
        var taste = (taken ?? [])
            .OfType<CaptionClip>()
            .Where(c => c.Start <= start)
            .OrderBy(c => c.Start)
            .LastOrDefault()
            ?? (taken ?? []).OfType<CaptionClip>().FirstOrDefault();
        // 글 높이도 웹 보기에서 모니터로 옮겨 온 값을 따른다(높이/16 이 1.0배의 기준).
        // 엔진 한도(8~400)로 자른다.
        var size = Math.Clamp(Math.Round(height / 16d), ProjectRules.MinCaptionSize, ProjectRules.MaxCaptionSize);
        // A non-finite or non-positive scale is ignored and the unscaled size is kept. The scaled
        // size is clamped to 8–400 again, so a 1080-high frame (size 68) at scale 10 still gives
        // 400.
        if (double.IsFinite(scale) && scale > 0)
        {
            size = Math.Clamp(size * scale, ProjectRules.MinCaptionSize, ProjectRules.MaxCaptionSize);
        }
        var look = taste?.Look ?? new CaptionLook();
        return new CaptionLook
        {
            X = width / 2d,
            Y = height * 0.84d,
            Size = size,
            Color = look.Color,
            Outline = look.Outline,
            OutlineWidth = look.OutlineWidth,
            Opacity = look.Opacity,
            Align = look.Align,
        };
    }

    /// <summary>옆 클립에 걸치지 않는 가장 가까운 칸 — [Start, Start+Length).</summary>
    /// <param name="taken">걸칠 트랙의 클립들.</param>
    /// <param name="at">원하는 시작.</param>
    /// <param name="end">끝. 이 너머로는 넘지 않는다.</param>
    /// <param name="length">원하는 길이.</param>
    /// <param name="shortest">이보다 짧아지면 안 된다.</param>
    public static (long Start, long Length) Slot(
        IReadOnlyList<Clip> taken, long at, long end, long length, long shortest)
    {
        shortest = Math.Max(1, shortest);
        length = Math.Max(shortest, length);
        taken ??= [];
        // The start is kept non-negative and at least shortest frames before end. With end 100 and
        // shortest 30, a wish of 90 becomes 70.
        var start = Math.Clamp(at, 0, Math.Max(0, end - shortest));
        // 미는 일은 없다 — 걸리는 클립이 있으면 그 끝으로 옮긴다.
        foreach (var c in taken.OrderBy(c => c.Start))
        {
            // Walking the clips in start order lets one jump land inside the next clip and be
            // moved again, so back-to-back clips are cleared in a single pass.
            if (start >= c.Start && start < c.End)
            {
                start = c.End;
            }
        }
        // The nearest clip start at or after the start bounds the length. With no such clip, end
        // is the bound, or start itself when it already lies past end.
        var ceiling = taken
            .Where(c => c.Start >= start)
            .Select(c => c.Start)
            .DefaultIfEmpty(Math.Max(end, start))
            .Min();
        var stop = Math.Min(Math.Min(start + length, ceiling), Math.Max(end, start));
        // The fallback starts at the latest clip end but no later than end minus shortest, and the
        // gap check is not run again.
        if (stop - start < shortest)
        {
            // 자리가 모자라면 맨 뒤 클립의 끝에 놓는다.
            start = Math.Max(0, Math.Min(taken.Select(c => c.End).DefaultIfEmpty(0).Max(), end - shortest));
            stop = Math.Min(end, start + length);
        }
        // The length never drops below shortest, even when that reaches past end.
        return (start, Math.Max(shortest, stop - start));
    }

    /// <summary>
    /// 클립을 한 걸음 옮기거나(endOnly 면 끝만 늘이거나 줄인) 자리. 옆 클립과 끝을 넘지 않는다.
    /// 바뀌지 않으면 null.
    /// </summary>
    public static (long Start, long Length)? Nudge(
        IEnumerable<Clip> clips, Clip self, int step, bool endOnly, long end, long shortest)
    {
        var (low, high) = Room(clips, self);
        // High is also capped by end, but never below the clip's own end, so a clip already past
        // end can still move inside its room.
        high = Math.Min(high, Math.Max(Math.Max(1, end), self.End));
        shortest = Math.Max(1, shortest);
        if (endOnly)
        {
            // The end never goes below start plus shortest. With Start 10, End 40, shortest 5 and
            // step -50, the end lands at 15.
            var stop = Math.Clamp(self.End + step, Math.Min(self.Start + shortest, high), high);
            return stop != self.End ? (self.Start, Math.Max(1, stop - self.Start)) : null;
        }
        // A move keeps the length. When the room is smaller than the clip, the start is held at
        // low.
        var start = Math.Clamp(self.Start + step, low, Math.Max(low, high - self.Length));
        return start != self.Start ? (start, self.Length) : null;
    }

    /// <summary>클립이 옆 클립에 걸치지 않고 움직일 수 있는 폭 — 앞 클립의 끝부터 뒤 클립의 시작까지.</summary>
    public static (long Low, long High) Room(IEnumerable<Clip> clips, Clip self)
    {
        long low = 0;
        // A quarter of the maximum leaves headroom so adding a start and a length to it cannot
        // overflow.
        long high = long.MaxValue / 4;
        foreach (var c in clips ?? [])
        {
            if (c.Id == self.Id)
            {
                continue;
            }
            // Clips that overlap self are neither before nor after it, so they bound nothing.
            if (c.End <= self.Start && c.End > low)
            {
                low = c.End;
            }
            if (c.Start >= self.End && c.Start < high)
            {
                high = c.Start;
            }
        }
        return (low, high);
    }
}
