using System;
using AX.Media;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EVRARO.Editing;

/// <summary>
/// Half-open frame span [<paramref name="From"/>, <paramref name="To"/>), the rank it starts at and
/// the edge its row is ranked to.
/// </summary>
internal readonly record struct WantedSpan (long From, long To, long Base, long Limit);

/// <summary>
/// Ranks per chunk and the spans they were ranked from, in order of proximity to the playhead - the
/// lower the rank, the later the chunk is evicted.
/// </summary>
internal sealed class RankTable {
	public long Primary;

	public long Admit, Horizon;

	/// <summary>The rank of <paramref name="key"/>'s chunk, or <see cref="long.MaxValue"/> when it has none.</summary>
	public long RankOf (ChunkKey key)
	=>
	Ranks.TryGetValue (key, out long rank) ? rank : long.MaxValue;

	/// <summary>
	/// Rank of each chunk.
	/// </summary>
	public readonly Dictionary<ChunkKey, long> Ranks = new ();
	public readonly List <WantedSpan>          Spans = new ();

	public static readonly RankTable None = new ();
}

/// <summary>
/// Builds a <see cref="RankTable"/> from the spans a pass wants, ranking the chunks they cover in the
/// order the spans are added.
/// </summary>
internal sealed class TableBuilder {
	private ChunkPlan _plan;

	/// <summary>Whether the audio chunks are ranked rather than the video ones.</summary>
	private bool _audio;

	//Frames covered by earlier spans.
	private readonly List <(long Start, long End)> _covered;

	/// <summary>The ranks and the spans they will sample from.</summary>
	public readonly RankTable Table;

	/// <summary>Frames ranked so far - the rank the next span starts at.</summary>
	public long Count;

	public TableBuilder (ChunkPlan plan, bool audio) {
		_plan = plan;
		this._audio = audio;
		_covered = new List <(long Start, long End)>();
		Table = new RankTable();
	}

	/// <summary>
	/// Ranks the half-open span [<paramref name="from"/>, <paramref name="to"/>) - bounds clamped into the
	/// plan, gaps between existing spans only, counted once each. <paramref name="limit"/> is the edge the
	/// window's whole row is ranked to hold, not just this span.
	/// </summary>
	public void Add (long from, long to, long limit) {
		from  = Math.Clamp (from, 0   , _plan.Length);
		to    = Math.Clamp (to, from  , _plan.Length);
		// limit is never before to, so a span's row edge is at least its own end.
		limit = Math.Clamp (limit, to , _plan.Length);

		//Gaps between the spans already ranked – each gets the chunks it covers, then the cursor skips
		//past them; what is inside an existing span is that span's own already.

		long cursor = from;

		while (cursor < to) {
			// A default tuple has End 0, which is never past cursor, so "no cover" and a cover
			// ending at cursor both fall through.
			var cover = _covered.FirstOrDefault (c => (c.Start <= cursor) && (cursor < c.End));

			if (cover.End > cursor) {
				cursor = cover.End;
				continue;
			}

			// Next covered start past cursor, or to when none; the gap runs to whichever comes
			// first.
			long next = _covered.Where (c => c.Start > cursor).Select (c => c.Start).DefaultIfEmpty (to).Min();
			long end  = Math.Min (to, next);

			Table.Spans.Add (new WantedSpan (cursor, end, Count, limit));
			RankChunks (cursor, end);

			// Count advances by frames, not chunks, so ranks are frame distances along the wanted
			// spans; a span of 50 frames after one of 120 starts at rank 120.
			Count += end - cursor;
			_covered.Add ((cursor, end));
			cursor = end;
		}
	}

	private void RankChunks (long from, long to) {
		var chunks = _audio ? _plan.Audio : _plan.Video;
		// The index may come back negative for a position before the first chunk; it is clamped to
		// 0.
		int first = Math.Max (0, _audio ? _plan.AudioIndexAt (from) : _plan.VideoIndexAt (from));

		//First rank per chunk wins.

		for (int i = first; i < chunks.Length && chunks[i].Start < to; i++) {
			var chunk = chunks[i];
			// Empty chunks get no rank, so a cache sees them as unranked.
			if (!chunk.IsEmpty && !Table.Ranks.ContainsKey (chunk.Key))
				Table.Ranks[chunk.Key] = Count + Math.Max (0, chunk.Start - from);
		}
	}

	/// <summary>Ranks every remaining chunk by how far off it sits, behind the spans.</summary>
	public void RankRest (long pos) {
		var chunks = _audio ? _plan.Audio : _plan.Video;

		foreach (var chunk in chunks) {
			if (!chunk.IsEmpty && !Table.Ranks.ContainsKey (chunk.Key))
				Table.Ranks[chunk.Key] = Table.Horizon + 1 + Math.Abs (chunk.Start - pos);
		}
	}
}
