using System.Collections.Generic;
using System.Linq;

namespace EVRARO.Editing;

/// <summary>
/// A cache entry with the recency it was last used at.
/// </summary>
internal abstract class RankedEntry {
	public long LastUsed;
}

/// <summary>
/// A cache's entries with the ranks a pass pushes in: a decode asks whether its chunk is admitted,
/// and eviction asks which entry to drop.
/// </summary>
internal sealed class RankedEntries<TEntry> where TEntry : RankedEntry {
	private long _clock;

	/// <summary>First rank the cache no longer admits.</summary>
	public long AdmitLimit { get; private set; }

	/// <summary>Installs a pass's ranks and admit boundary.</summary>
	public void SetRanks (IReadOnlyDictionary<ChunkKey, long> ranks, long admitLimit) {
		Ranks = ranks;
		AdmitLimit = admitLimit;
	}

	/// <summary>Whether <paramref name="key"/>'s chunk should be decoded at all, and at what rank.</summary>
	public bool Admits (ChunkKey key, out long rank)
	=>
	Ranks.TryGetValue (key, out rank) && rank < AdmitLimit;

	/// <summary>Marks <paramref name="entry"/> as the most recently used.</summary>
	public void Touch (TEntry entry)
	=>
	entry.LastUsed = ++_clock;

	/// <summary>
	/// An entry to evict: the least recently used of the entries without a rank; failing that, the one
	/// ranked furthest past <paramref name="rank"/>. Returns <see langword="null"/> when every remaining
	/// entry is ranked at or nearer than <paramref name="rank"/>.
	/// </summary>
	public ChunkKey? FindVictim (long rank, ChunkKey? except) {
		ChunkKey? fallback = null;
		ChunkKey? far      = null;
		long best = long.MaxValue, farRank = long.MinValue;

		foreach (var (key , entry) in Entries) {
			// except lets the caller keep the entry it is making room for out of the choice.
			if (except.HasValue && key == except.Value)
				continue;

			// An entry the current pass never ranked is preferred over any ranked one, however far
			// that one sits.
			if (!Ranks.TryGetValue (key, out long placed)) {
				// LastUsed starts at 0 and Touch only raises it, so an unranked entry never
				// touched loses ties to none and is picked first.
				if (entry.LastUsed >= best)
					continue;

				best = entry.LastUsed;
				fallback = key;
			}
			else if (placed > rank && placed > farRank) {
				farRank = placed;
				far = key;
			}
		}

		return fallback ?? far;
	}

	/// <summary>Entries without a rank or ranked at or past <paramref name="keepBelow"/>.</summary>
	public List<ChunkKey> Outside (long keepBelow)
	=>
	Entries.Keys.Where (key => !Ranks.TryGetValue (key, out long placed) || placed >= keepBelow).ToList ();

	/// <summary>
	/// Until SetRanks runs, every entry counts as unranked, and Admits refuses every key.
	/// </summary>
	public IReadOnlyDictionary<ChunkKey, long> Ranks { get; private set; } = NoRanks;

	/// <summary>The cached entries, by chunk.</summary>
	public readonly Dictionary<ChunkKey, TEntry> Entries = new ();

	public readonly FailureLog Failed = new ();

	private static readonly IReadOnlyDictionary<ChunkKey, long> NoRanks = new Dictionary<ChunkKey, long> ();
}
