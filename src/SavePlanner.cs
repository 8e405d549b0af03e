using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Globalization;

namespace EVRARO.Editing;

/// <summary>한 번 내보낼 때 어떤 길로 얼마나 걸리는지, 그리고 빠른 쪽으로 바꿀 수 있는 것.</summary>
public static class SavePlanner {
	/// <summary>소스 비트레이트에서 끌어다 쓰는 만큼.</summary>
	public const double BakeShare = 0.95;

	/// <summary>소스 비트레이트를 알 수 없고 프로젝트에도 비트레이트가 없을 때 쓰는 기준 속도(Mbps).</summary>
	public const double StillReferenceMbps = 8d;

	/// <summary>구운 영상 비트레이트의 하한(200 kb/s).</summary>
	public const int MinBitrate = 200_000;

	/// <summary>이 장치가 AV1 을 인코딩하는지.</summary>
	public static bool Av1Hardware { get; set; }

	/// <summary>이 구간을 구울 때 쓸 옵션.</summary>
	/// <remarks>
	/// 프로젝트의 기본 옵션에서 시작해 구간 소스의 평균 비트레이트, 가장 많이 차지한 코덱, 음성 비트레이트에 맞춘다.
	/// 소스 비트레이트를 모르고 프로젝트에도 비트레이트가 없으면 <see cref="StillReferenceMbps"/> 로 정한다.
	/// </remarks>
	public static RecordingOptions ProfileFor(Project project, long from, long to) {
		RecordingOptions options = EncodeArguments.ProfileOf(project);
		(double videoKilobits, string sourceCodec, double audioKilobits) = Shares(project, from, to);
		// Source kilobits here are bits per second; at 0.95 a 10,000,000 b/s source bakes at
		// 9,500,000, kept between 200 kb/s and 250 Mb/s.
		if (videoKilobits > 0) options = options with { Bitrate = Math.Clamp((int)Math.Round(videoKilobits * BakeShare), MinBitrate, 250_000_000) };
		else if (project.Sequence.Encoding?.Bitrate is not > 0) options = options with { Bitrate = EncodingProfile.Bitrate(StillReferenceMbps, project.Sequence.Width, project.Sequence.Height) };
		if (sourceCodec.Length > 0) options = options with { Codec = BakeCodec(sourceCodec, project.Sequence.Width, project.Sequence.Height) };
		if (audioKilobits > 0) {
			// Picks the largest listed audio rate not above the source plus 2%, so a 128,000 b/s
			// source still takes 128 even if measured a little low; with none fitting, the first
			// choice is used.
			int fittingAudio = (EncodingProfile.AudioKbpsChoices.Where(k => k * 1000 <= audioKilobits * 1.02).DefaultIfEmpty(EncodingProfile.AudioKbpsChoices[0]).Max());
			// Never raises audio above what the profile already asks for.
			options = options with { AudioKbps = Math.Min(fittingAudio, options.AudioKbps) };
		}
		return options;
	}


	/// <summary>원본 코덱으로 굽되, 장치가 받아들이는 크기 안에서 받아들이는 것으로.</summary>
	/// <remarks>
	/// H.264 는 가로나 세로가 4096 을 넘으면 맡기지 않는다.
	/// AV1 은 확인된 장치에서만 맡기고, 나머지는 HEVC 로 굽는다.
	/// </remarks>
	public static string BakeCodec(string sourceCodec, int width, int height) {
		switch (sourceCodec.ToLowerInvariant()) {
			case "h264" when width <= EncodingProfile.MaxNvencSide && height <= EncodingProfile.MaxNvencSide: return "h264_nvenc";
			case "av1" when Av1Hardware: return "av1_nvenc";
			default: return "hevc_nvenc";
		}
	}

	/// <summary>구간에서 소스 영상의 평균 비트레이트, 가장 많이 차지한 코덱, 음성의 평균 비트레이트 — 구간 안의 길이로 가중한다.</summary>
	private static (double VideoKilobits, string SourceCodec, double AudioKilobits) Shares(Project project, long from, long to) {
		double bitAndTime = 0d, seconds = 0d, audioBitAndTime = 0d, audioSeconds = 0d;
		var codecTick = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
		FrameRate rate = project.Sequence.FrameRate;
		foreach ((_, Clip clip) in project.ClipsIn(from, to)) {
			if (clip is not MediaClip media || project.FindSource(media.SourceId) is not { } source) continue;
			// Only the part of the clip inside the range counts, so a clip half outside weighs
			// half.
			long tick = Math.Min(to, clip.End) - Math.Max(from, clip.Start);
			double tickSeconds = rate.ToSeconds(tick);
			// Stills and looping sources have no meaningful stream bitrate, so they neither add to
			// the average nor vote for the codec.
			if (clip is VideoClip && source is { HasVideo: true, Still: false, Loops: false }) {
				int bitrate = ProjectQueries.SourceVideoBitrate(source);
				// Clips with unknown bitrate are left out of both sums, so they do not drag the
				// weighted average toward zero.
				if (bitrate > 0) { bitAndTime += bitrate * tickSeconds; seconds += tickSeconds; }
				if (source.Codec.Length > 0) codecTick[source.Codec] = codecTick.GetValueOrDefault(source.Codec) + tick;
			} else if (clip is AudioClip) {
				int bitrate = ProjectQueries.SourceAudioBitrate(source);
				if (bitrate > 0) { audioBitAndTime += bitrate * tickSeconds; audioSeconds += tickSeconds; }
			}
		}
		// An empty range yields zeros and an empty codec, which callers read as "unknown".
		return (seconds > 0d ? bitAndTime / seconds : 0d, codecTick.Count > 0 ? codecTick.MaxBy(pair => pair.Value).Key : "", audioSeconds > 0d ? audioBitAndTime / audioSeconds : 0d);
	}

	/// <returns>구간을 소스 그대로 옮길 때의 바이트 수. 음소거면 음성은 빼고 센다.</returns>
	public static long SourceBytes(Project project, long from, long to, bool mute) {
		(double videoKilobits, _, double audioKilobits) = Shares(project, from, to);
		double seconds = project.Sequence.FrameRate.ToSeconds(Math.Max(0, to - from));
		// Bits per second times seconds over 8 gives bytes; 8,000,000 b/s for 10 s is 10,000,000
		// bytes.
		return (long)((videoKilobits + (mute ? 0d : audioKilobits)) * seconds / 8d);
	}

	/// <summary>저장.</summary>
	/// <remarks>
	/// - 이유가 없으면 <see cref="SaveRoute.Copy"/>. 드는 시간은 파일 크기와 자른 곳 가장자리로 잰다.
	/// - 자막 굽기만이 이유이고 부분 굽기가 가능하면, 고른 때나 전체 굽기보다 빠를 때 <see cref="SaveRoute.Partial"/>.
	/// - 나머지는 전체를 굽는다.
	/// </remarks>
	public static SavePlan Plan(ProjectExportRequest request, bool fixes = true) {
		Project project = request.Project;
		SequenceSettings sequence = project.Sequence;
		long from = request.From, to = request.To;
		double seconds = sequence.FrameRate.ToSeconds(Math.Max(0, to - from));
		ExportFormat format = request.Format ?? new ExportFormat();
		ExportPlan movePlan = ClipExporter.Plan(request.Profile ?? ProfileFor(project, from, to), (sequence.Width, sequence.Height), request.Crop, format);
		long copiedBytes = SourceBytes(project, from, to, request.Mute);
		long estimated = ClipExporter.EstimateBytes(movePlan.Profile, seconds, request.Mute);
		// Falls back to the encoder estimate when no source bitrate is known.
		long bytes = copiedBytes > 0 ? copiedBytes : estimated;
		double bake = SaveSpeed.Bake(movePlan.Profile.Codec, SourceCodec(project, from, to), movePlan.Width, movePlan.Height, sequence.FrameRate.Value, seconds);
		var reasons = FastExport.Reasons(request);
		SaveRoute route = SaveRoute.Full;
		double time = bake;
		long writtenBytes = estimated;
		if (reasons.Count == 0) {
			route = SaveRoute.Copy;
			// Copy time grows with the whole file size plus re-encoding only around cuts.
			time = SaveSpeed.Copy(bytes) + EdgeSeconds(request, seconds);
			writtenBytes = bytes;
		} else if (reasons is [var reason] && reason == FastExport.BurnReason && FastExport.CanBurnPart(request)) {
			double part = SaveSpeed.Copy(bytes) + PartSeconds(request);
			// An explicit partial request wins even if slower than a full bake.
			if (request is { PartialBurn: true } || part <= bake)
				(route, time, writtenBytes) = (SaveRoute.Partial, part, bytes);
		}
		// Fix plans are computed with fixes off, so replanning a changed request does not recurse
		// without end.
		ImmutableArray<SaveFixOption> offered = fixes ? Fixes(request, route, time) : ImmutableArray<SaveFixOption>.Empty;
		return new SavePlan(route, [.. reasons], writtenBytes, copiedBytes, time, movePlan.Profile.Codec, movePlan.Profile.Bitrate, offered, bake);
	}

	/// <summary>제안. 이것을 골라 다시 세는 결과가 원래보다 느릴 수는 없다 — 느려지면 목록에 닿지 않는다.</summary>
	private static ImmutableArray<SaveFixOption> Fixes(ProjectExportRequest request, SaveRoute route, double time) {
		Project project = request.Project;
		bool burning = request is { Captions: true } && project.ClipsIn(request.From, request.To).Any(hit => hit.Clip is CaptionClip);
		ProjectExportRequest asTrack(ProjectExportRequest r) => r with { Captions = false, CaptionTrack = true };
		ProjectExportRequest noTimecode(ProjectExportRequest r) => r with { Timecode = new TimecodeOptions() };
		bool hasTimecode = request is { Timecode: { Enabled: true } tc } && tc.ShowsAny;
		var builder = ImmutableArray.CreateBuilder<SaveFixOption>();
		void offer(SaveFix fix, string label, ProjectExportRequest changed) {
			SavePlan faster = Plan(changed, false);
			// An offer is dropped unless it reaches a faster route or saves at least 10% of the
			// time.
			if (faster.Route >= route && faster.Seconds >= time * 0.9) return;
			builder.Add(new SaveFixOption(fix, label, faster.Route, faster.Seconds, faster.Bytes, changed));
		}
		if (burning && hasTimecode) offer(SaveFix.TrackAndNoTimecode, "자막 트랙 · 타임코드 빼기", noTimecode(asTrack(request)));
		if (burning) offer(SaveFix.CaptionTrack, "자막 트랙으로 바꾸기", asTrack(request));
		if (hasTimecode) offer(SaveFix.RemoveTimecode, "타임코드 빼기", noTimecode(request));
		// Partial burn is offered as a choice even when it loses on time, since Plan only picks it
		// by itself when it is faster.
		if (route == SaveRoute.Full && burning && FastExport.Reasons(request).Count == 1 && FastExport.CanBurnPart(request)) {
			SavePlan part = Plan(request with { PartialBurn = true }, false);
			if (part.Route == SaveRoute.Partial)
				builder.Add(new SaveFixOption(SaveFix.PartialBurn, "자막 구간만 굽기 · 나머지는 원본 그대로", part.Route, part.Seconds, part.Bytes, request with { PartialBurn = true }));
		}
		if (!request.SnapCuts && FastExport.Reasons(request).Contains("이 코덱은 자른 곳 앞뒤를 구울 수 없음"))
			offer(SaveFix.SnapCuts, "키프레임에 맞춰 자르기", request with { SnapCuts = true });
		// Offered only when the AV1-in-MOV reason is present and the container is not already MP4.
		if ((request.Format ?? new ExportFormat()).Container != "mp4" && FastExport.Reasons(request).Any(reason => reason == FastExport.Av1MovReason))
			offer(SaveFix.UseMp4, "MP4 로 바꾸기", request with { Format = (request.Format ?? new ExportFormat()) with { Container = "mp4" } });
		return builder.ToImmutable();
	}


	/// <summary>가장 많이 차지한 코덱.</summary>
	private static string SourceCodec(Project project, long from, long to) => Shares(project, from, to).SourceCodec;

	/// <summary>자른 곳 가장자리를 다시 굽는 데 드는 시간.</summary>
	/// <returns>
	/// 키프레임에 맞춰 자르면 0. 아니면 조각마다 자른 쪽 수 × 평균 GOP 의 절반(<paramref name="seconds"/> 를 넘지 않게)을 굽는 시간의 합.
	/// </returns>
	private static double EdgeSeconds(ProjectExportRequest request, double seconds) {
		if (FastExport.SnapsCuts(request)) return 0d;
		return FastExport.PieceCuts(request).Sum(cut => {
			double gop = SourceKeys.AverageGop(cut.Source);
			// On average a cut lands half a GOP from a keyframe, so each cut side costs half a
			// GOP, never more than the range itself.
			return SaveSpeed.Edge(cut.Source.Codec, cut.Source.Width, cut.Source.Height, cut.Source.FrameRate.Value, Math.Min(seconds, cut.Sides * gop / 2));
		});
	}

	/// <summary>자막 구간만 구우면 얼마인가 — 가장자리에 더해, 소스마다 한 번씩 자막이 걸린 만큼을 굽는다.</summary>
	private static double PartSeconds(ProjectExportRequest request) =>
		EdgeSeconds(request, double.MaxValue) + FastExport.PieceCuts(request).DistinctBy(cut => cut.Source.Id).Sum(cut =>
			SaveSpeed.Edge(cut.Source.Codec, cut.Source.Width, cut.Source.Height, cut.Source.FrameRate.Value, FastExport.BurnSeconds(request, cut.Source)));

	/// <summary>버튼 글자.</summary>
	public static string TimeText(double seconds) {
		// Rounds up with a one-second floor, so 0.2 s shows as 1 second and 59.1 as 60 and moves
		// to minutes.
		int total = (int)Math.Ceiling(Math.Max(1, seconds));
		if (total < 60) return total.ToString(CultureInfo.InvariantCulture) + "초";
		var span = TimeSpan.FromSeconds(total);
		if (span.TotalHours >= 1) return $"{(int)span.TotalHours}시간" + (span.Minutes > 0 ? $" {span.Minutes}분" : "");
		// Below ten minutes seconds are shown; above, minutes are rounded, so 12 min 40 s reads as
		// 13 minutes.
		return span.TotalMinutes < 10 ? $"{span.Minutes}분" + (span.Seconds > 0 ? $" {span.Seconds}초" : "") : $"{(int)Math.Round(span.TotalMinutes)}분";
	}
}

/// <summary>실제로 걸린 만큼 인코더·소스 코덱마다 기억해 둔다 — 같은 PC 에서 다시 어림하지 않는다.</summary>
public static class SaveSpeed {
	/// <summary>인코더·소스 코덱마다 잰 초당 처리 픽셀.</summary>
	private static readonly ConcurrentDictionary<string, double> Measured = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>변환 없이 옮길 때의 초당 바이트.</summary>
	public const double CopyBytesPerSecond = 350_000_000;
	/// <summary>
	/// Fixed start-up seconds added to every bake and copy, so even tiny jobs never estimate near
	/// zero.
	/// </summary>
	private const double Overhead = 2;

	/// <summary>저장해 둔 측정값을 불러온다.</summary>
	public static void Load(IEnumerable<KeyValuePair<string, double>>? values) {
		if (values == null) return;
		foreach ((string key, double value) in values)
			if (double.IsFinite(value) && value > 0) Measured[key] = value;
	}

	/// <summary>저장해 둘 측정값.</summary>
	public static Dictionary<string, double> Snapshot() => new(Measured, StringComparer.OrdinalIgnoreCase);

	/// <summary>잰 만큼.</summary>
	public static void Remember(string encoder, string sourceCodec, double pixelsPerSecond) {
		if (double.IsFinite(pixelsPerSecond) && pixelsPerSecond > 0) Measured[Key(encoder, sourceCodec)] = pixelsPerSecond;
	}

	private static string Key(string encoder, string sourceCodec) => encoder + "|" + sourceCodec;

	/// <summary>
	/// Measured speed wins; hardware encoders otherwise assume 750 million pixels per second.
	/// </summary>
	private static double Pixels(string encoder, string sourceCodec) => Measured.TryGetValue(Key(encoder, sourceCodec), out double value) ? value : encoder switch {
		"h264_nvenc" or "hevc_nvenc" or "av1_nvenc" => 750_000_000,
		"libaom-av1" => 190_000_000,
		_ => 100_000_000,
	};

	/// <summary>굽기.</summary>
	public static double Bake(string encoder, string sourceCodec, int width, int height, double fps, double seconds) =>
		Overhead + Math.Max(0, seconds) * Math.Max(1, width) * Math.Max(1, height) * Math.Max(1, fps) / Pixels(encoder, sourceCodec);

	/// <summary>가장자리를 굽는 시간 — 가장자리용 인코더로 같은 표에서 낸다.</summary>
	public static double Edge(string codec, int width, int height, double fps, double seconds) => seconds <= 0 ? 0 : Bake(FastExport.EdgeEncoder(codec, width, height), codec, width, height, fps, seconds);

	/// <summary>변환 없이 파일로 옮기는 시간 — 파일 크기로만 잰다.</summary>
	public static double Copy(long bytes) => Overhead + Math.Max(0, bytes) / CopyBytesPerSecond;
}
