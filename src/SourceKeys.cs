using System.Collections.Concurrent;
using System.Globalization;

namespace EVRARO.Editing;

/// <summary>원본의 키프레임 · 평균 GOP. 키프레임 시각은 ffprobe 로 읽어 파일마다 기억해 둔다.</summary>
public static class SourceKeys {
	private static readonly ConcurrentDictionary<string, Decimal[]> Cache = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Size and modified time are in the key, so a replaced file at the same path is read again.
	/// </summary>
	private static string Key(MediaSource source) => string.Create(CultureInfo.InvariantCulture, $"{source.ResolvedPath ?? source.AbsolutePath}|{source.Size}|{source.Modified.Ticks}");

	/// <summary>이미 읽어 둔 키프레임 시각. 경로·크기·수정 시각이 같을 때만 돌려주고, 없으면 null.</summary>
	public static Decimal[]? Known(MediaSource source) => Cache.TryGetValue(Key(source), out Decimal[]? value) ? value : null;

	/// <summary>키프레임 시각(작은 쪽부터). 읽어 둔 것이 없으면 ffprobe 로 읽는다.</summary>
	public static async Task<Decimal[]> GetAsync(MediaSource source, CancellationToken token = default) {
		Decimal[]? known = Known(source);
		if (known != null) return known;
		string path = source.ResolvedPath ?? source.AbsolutePath ?? "";
		// Cancellation is checked only before ffprobe starts; the running probe is not given the
		// token.
		token.ThrowIfCancellationRequested();
		string text = await MediaTools.RunAsync("ffprobe", ["-v", "error", "-select_streams", "v:0", "-show_entries", "packet=pts_time,flags", "-of", "csv=p=0", path]).ConfigureAwait(false);
		var times = new List<Decimal>();
		foreach (string row in text.Split('\n')) {
			string[] parts = row.Trim().Split(',');
			// ffprobe csv rows are time then flags; only packets flagged as keyframes are kept,
			// and rows without a time are skipped.
			if (parts.Length >= 2 && parts[1].StartsWith('K') && Decimal.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out Decimal t))
				times.Add(t);
		}
		// Sorted because packet order can differ from presentation order, and callers expect
		// ascending times.
		times.Sort();
		var result = times.ToArray();
		Cache[Key(source)] = result;
		return result;
	}

	/// <summary>평균 GOP(초). 키프레임을 읽기 전이면 H.264 는 2초, 나머지는 5초.</summary>
	public static Double AverageGop(MediaSource source) {
		Decimal[]? keys = Known(source);
		// Span over gap count: keys at 0, 2 and 4 s give 2 s; the result is at least 0.1 s to
		// avoid near-zero edge estimates.
		return keys is { Length: > 1 } ? Math.Max(0.1, (Double)(keys[^1] - keys[0]) / (keys.Length - 1)) : string.Equals(source.Codec, "h264", StringComparison.OrdinalIgnoreCase) ? 2 : 5;
	}
}
