using System;
using System.Collections.Generic;

namespace EVRARO.Editing;

/// <summary>
/// Chunks that failed, with a delay between one fresh try and the next: each is recorded once, so a pass
/// over the grid neither skips it for the rest of its life nor rebuilds it on every pass while it cannot.
/// The time is read from the system tick count each time it is asked; a caller calls <see cref="Rearm"/>
/// to make due entries come due again.
/// </summary>
internal sealed class FailureLog {
	private readonly Dictionary<ChunkKey, Entry> _entries = new ();

	public long RetryDelayMs { get; set; } = 3000;

	/// <summary>Records a failure on <paramref name="key"/>.</summary>
	public void Mark (ChunkKey key) {
		if (!_entries.TryGetValue (key, out var entry))
			_entries[key] = entry = new Entry ();

		// Count only grows while the entry lives; Succeeded or Clear is the only way back to zero.
		entry.Count++;
		entry.At = System.Environment.TickCount64;
		// A fresh failure disarms the entry, so an armed entry that fails again waits out the
		// delay anew.
		entry.Armed = false;
	}

	/// <summary>Whether the failure on <paramref name="key"/>'s chunk stands - marked and not yet due.</summary>
	public bool IsFailed (ChunkKey key) {
		if (!_entries.TryGetValue (key, out var entry))
			return false;

		// A first failure stands until the delay passes; from the second on it stands until Rearm
		// arms it, so repeated failures no longer retry on a timer alone.
		return !(entry.Armed) && (entry.Count != 1 || System.Environment.TickCount64 - entry.At < RetryDelayMs);
	}

	/// <summary>Drops a failure once its chunk comes through, so a fine chunk is not skipped later.</summary>
	public void Succeeded (ChunkKey key)
	=>
	_entries.Remove (key);

	/// <summary>
	/// Time left before the most due entry that failed once comes due - null when none is waiting.
	/// </summary>
	public long? NextRetryIn () {
		long? wait = null;
		long now = System.Environment.TickCount64;

		foreach (var entry in _entries.Values) {
			if (entry.Count != 1 || entry.Armed)
				continue;

			// With a 3000 ms delay and a failure 1000 ms ago, 2000 ms are left. An entry already
			// due gives 0 and is skipped, so null can mean every waiting entry is due.
			long left = Math.Max (0, RetryDelayMs - (now - entry.At));
			if (left > 0 && (wait == null || left < wait))
				wait = left;
		}

		return wait;
	}

	/// <summary>Arms every entry whose delay has passed, so it is tried again.</summary>
	public void Rearm () {
		if (_entries.Count == 0)
			return;

		long now = System.Environment.TickCount64;

		foreach (var entry in _entries.Values) {
			// Entries past the delay are armed whatever their count, which is what lets an entry
			// failed more than once be tried again.
			if (now - entry.At >= RetryDelayMs)
				entry.Armed = true;
		}
	}

	/// <summary>Forgets every failure.</summary>
	public void Clear () => _entries.Clear ();

	private sealed class Entry {
		public long At;
		public int Count;
		public bool Armed;
	}
}
