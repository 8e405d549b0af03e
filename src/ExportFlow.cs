using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using EVRARO;
using System.IO;

namespace EVRARO.Editing;

/// <summary>
/// What one export button press came to. <paramref name="Output"/> is the file a completed save
/// wrote; it is absent when the press did nothing or failed — never guessed.
/// </summary>
public sealed record ExportOutcome(string? Output, string Status);

/// <summary>
/// Saving the opened project to a file, shared by the editor window and the preview window.
/// </summary>
public static class ExportFlow
{
    /// <summary>One request covering the whole working range, to a path the caller already chose.</summary>
    public static ProjectExportRequest WholeRequest(Project project, string output)
    {
        // The text overlay is turned off by default; the other values only preset it in case it is
        // switched on.
        var (from, to) = ProjectQueries.ExportRange(project, true);
        return new ProjectExportRequest(project, from, to, output, false, null, false,
            new TimecodeOptions(),
            null, null);
    }

    /// <summary>
    /// The save-path plan for this request.
    /// </summary>
    public static SavePlan Plan(ProjectExportRequest request) => SavePlanner.Plan(request, true);

    /// <summary>
    /// Remembers how fast a completed re-bake went. Runs shorter than two seconds are not remembered.
    /// </summary>
    public static bool RememberBake(ProjectExportRequest request, SavePlan plan, double seconds)
    {
        // A very short run would give a noisy speed, so it is not recorded.
        if (seconds < 2d)
            return false;
        SaveSpeed.Remember(plan.Codec, SourceCodecOf(request), OutputPixels(request) / seconds);
        return true;
    }

    /// <summary>The pixels the job has to produce, after the editor's crop.</summary>
    public static double OutputPixels(ProjectExportRequest request)
    {
        var sequence = request.Project.Sequence;
        var plan = ClipExporter.Plan(SavePlanner.ProfileFor(request.Project, request.From, request.To), (sequence.Width, sequence.Height), request.Crop, request.Format ?? new ExportFormat());
        // Width × height × length: for example 1920×1080 over 10 units of range gives 20,736,000.
        return (double)plan.Width * plan.Height * (request.To - request.From);
    }

    /// <summary>The source codec of the first kept piece; "" when there is none.</summary>
    public static string SourceCodecOf(ProjectExportRequest request) =>
        FastExport.PieceCuts(request).Select(cut => cut.Source.Codec).FirstOrDefault() ?? "";

    /// <summary>
    /// The next free "&lt;name&gt;_trimNN[_nosound].mp4" in <paramref name="folder"/> for a slice of
    /// <paramref name="source"/>, starting at 01. NN runs 01-99 and keeps growing past that
    /// (100, 101…). A source named like our own product ("x_trim03") is
    /// saved under its real name, not "x_trim03_trim01", so repeated slicing keeps one tidy name.
    /// </summary>
    public static string NextTrimPath(string source, string folder, bool mute = false, string extension = ".mp4")
    {
        var name = Path.GetFileNameWithoutExtension(source);
        // A name such as "clip_trim03_nosound" is reduced to "clip", so the counter starts again
        // from that root.
        var trimmed = System.Text.RegularExpressions.Regex.Match(name, @"^(.+)_trim\d+(_nosound)?$");
        if (trimmed.Success)
            name = trimmed.Groups[1].Value;
        var suffix = mute ? "_nosound" : "";
        // The two-digit format pads only up to 99; from 100 up to 999 the number takes three
        // digits.
        for (int index = 1; index <= 999; index++)
        {
            var path = Path.Combine(folder, $"{name}_trim{index:00}{suffix}{extension}");
            // A slot is free only when neither the final file nor an in-progress ".partial.mp4"
            // for it exists, so two saves never share a name.
            if (!File.Exists(path) && !File.Exists(Path.ChangeExtension(path, ".partial.mp4")))
                return path;
        }
        throw new IOException("구간 저장 이름이 999개를 넘었습니다. 기존 파일을 정리하세요.");
    }

    /// <summary>
    /// The next free "&lt;name&gt;_crop.mp4"/"_crop02…" in <paramref name="folder"/>: the first
    /// crop save has bare "_crop", later ones are numbered. A source that is itself a
    /// crop ("x_crop01") is extended from its root ("x"), not nested.
    /// </summary>
    public static string NextCropPath(string source, string folder, string extension = ".mp4")
    {
        var name = Path.GetFileNameWithoutExtension(source);
        var cropped = System.Text.RegularExpressions.Regex.Match(name, @"^(.+)_crop\d*$");
        if (cropped.Success)
            name = cropped.Groups[1].Value;
        for (int index = 1; index <= 999; index++)
        {
            // The first crop uses a bare "_crop"; from the second one on, numbers start at
            // "_crop02".
            var path = Path.Combine(folder, index == 1 ? name + "_crop" + extension : $"{name}_crop{index:00}{extension}");
            if (!File.Exists(path) && !File.Exists(Path.ChangeExtension(path, ".partial.mp4")))
                return path;
        }
        throw new IOException("영역 저장 이름이 999개를 넘었습니다. 기존 파일을 정리하세요.");
    }

    /// <summary>
    /// Runs one planned save to its file: plan the route and ask before any re-bake.
    /// Callers own "exporting…" and per-caller wording. Reports what it came to for its own
    /// caller to act on.
    /// </summary>
    public static async Task<ExportOutcome> RunAsync(Window owner, ProjectExportRequest request, Action<string> status, IProgress<double>? progress = null, CancellationToken token = default, Action? speedsChanged = null)
    {
        // No-range guard: an empty range is refused rather than saved as an empty file.
        if (request.To <= request.From)
            return new ExportOutcome(null, "내보낼 것이 없습니다 · 남은 조각이 없습니다");
        // The busy marker stays up for every exit from the method, including errors and
        // cancellation.
        using var saving = AppBusy.Enter("Saving");
        try
        {
            var plan = SavePlanner.Plan(request, true);
            string? slowWhy = plan.Route == SaveRoute.Full ? string.Join(" · ", plan.Reasons) : null;
            // A partial burn always asks first; declining returns without writing any file.
            if (plan.Route == SaveRoute.Partial && !SlowSave.ConfirmPartial(owner, string.Join(" · ", plan.Reasons), plan.Seconds))
                return new ExportOutcome(null, "저장하지 않았습니다 · 자막 굽기를 취소했습니다");
            if (plan.Route != SaveRoute.Full)
            {
                // The request is rewritten only on the fast routes, so the slow path below
                // receives it with PartialBurn already set.
                request = request with { PartialBurn = plan.Route == SaveRoute.Partial };
                try
                {
                    status(plan.Route == SaveRoute.Partial ? "자막 구간 굽는 중…" : "그대로 저장 중…");
                    var fast = await FastExport.RunAsync(request, progress, token);
                    string prefix = fast.EncodedSeconds > 0 ? $"저장 완료 · {fast.EncodedSeconds:0.#}초만 다시 구움 · " : "저장 완료 · 다시 굽지 않음 · ";
                    return new ExportOutcome(request.Output, prefix + request.Output);
                }
                catch (FastExportRefusedException refused)
                {
                    // A refused fast copy falls through to a full re-encode, taking the refusal as
                    // its reason.
                    slowWhy = refused.Message;
                }
            }

            string why = slowWhy ?? "그대로 저장할 수 없습니다";
            // A full re-encode always asks first, whichever route led here.
            if (!SlowSave.Confirm(owner, why, plan.BakeSeconds, plan.Codec))
                return new ExportOutcome(null, "저장하지 않았습니다 · 다시 굽기를 취소했습니다(" + why + ")");

            status("다시 구워 저장 중… (" + why + ")");
            var clock = Stopwatch.StartNew();
            await ClipExporter.RunAsync(request, progress, token);
            // Timing covers only the re-encode itself; prompts and planning fall outside the
            // clock.
            if (RememberBake(request, plan, clock.Elapsed.TotalSeconds))
                speedsChanged?.Invoke();
            return new ExportOutcome(request.Output, "저장 완료 · " + request.Output + " · 다시 구운 까닭: " + why);
        }
        catch (OfflineSourcesException missing)
        {
            var names = missing.Sources.Select(s => string.IsNullOrEmpty(s.Name) ? s.Id : s.Name).ToList();
            AxMessage.Tell(owner, $"원본 {names.Count}개를 찾지 못해 내보내지 않았습니다", "원본을 원래 자리에 두고 다시 여세요.", AxMessageIcon.Warning, string.Join("\n", names));
            return new ExportOutcome(null, $"원본 {names.Count}개를 찾지 못해 내보내지 않았습니다 · {string.Join(", ", names)}");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return new ExportOutcome(null, "내보내기를 멈췄습니다 · 파일은 만들지 않았습니다");
        }
    }
}

/// <summary>
/// Before a save re-encodes, the user is asked, with an estimated time range from how fast this
/// machine re-baked before (<see cref="SaveSpeed.Bake"/>).
/// </summary>
public static class SlowSave
{
    /// <summary>The range the estimate is shown as.</summary>
    public static (int From, int To) EstimateSeconds(double length, int width, int height, double fps, string codec) =>
        Range(SaveSpeed.Bake(codec, "", width, height, fps, length));

    /// <summary>The seconds range a known estimate becomes: 80% to 120%, rounded up.</summary>
    public static (int From, int To) Range(double seconds) =>
        ((int)Math.Ceiling(seconds * 0.8), (int)Math.Ceiling(seconds * 1.2));

    /// <summary>"약 4분 ~ 6분" when the range could be either, "약 4분" when it could only be one.</summary>
    public static string RangeText((int From, int To) range) =>
        range.From == range.To ? "약 " + TimeText(range.From) : "약 " + TimeText(range.From) + " ~ " + TimeText(range.To);

    public static string TimeText(int seconds)
    {
        if (seconds < 60)
            return seconds.ToString(System.Globalization.CultureInfo.InvariantCulture) + "초";
        var span = TimeSpan.FromSeconds(seconds);
        if (span.TotalHours >= 1)
            return (int)span.TotalHours + "시간" + (span.Minutes > 0 ? " " + span.Minutes + "분" : "");
        return span.Minutes + "분" + (span.Seconds > 0 ? " " + span.Seconds + "초" : "");
    }

    public static (string Heading, string Detail, string Guide) Words(string why, string codecLabel, (int From, int To) range) => (
        "다시 구워 저장할까요?",
        why + " — 예상 시간 " + RangeText(range),
        $"까닭: {why}\n" +
        $"인코더: {codecLabel} · 크기는 원본을 넘지 않습니다\n" +
        $"예상 시간은 이 PC 의 속도로 셈한 어림입니다.\n" +
        $"취소하면 파일을 만들지 않습니다.");

    /// <summary>"다시 구워 저장할까요? 취소하면 파일을 만들지 않습니다."</summary>
    public static bool Confirm(Window owner, string why, double seconds, string codec)
    {
        var codecLabel = EncodingProfile.Codecs.FirstOrDefault(c => c.Id == codec)?.Label ?? codec;
        var (heading, detail, guide) = Words(why, codecLabel, Range(seconds));
        return AxMessage.Confirm(owner, heading, detail, "다시 구워 저장", "취소",
            AxMessageIcon.Question, false, guide);
    }

    /// <returns>True to spend it, false to lay it down (the save creates no file).</returns>
    public static bool ConfirmPartial(Window owner, string why, double seconds)
    {
        var (_, detail, guide) = Words(why, "원본과 같은 코덱", Range(seconds));
        return AxMessage.Confirm(owner, "자막 구간만 다시 구워 저장할까요?", detail, "구워 저장", "취소",
            AxMessageIcon.Question, false, guide + "\n자막이 없는 구간은 원본 그대로입니다.");
    }
}
