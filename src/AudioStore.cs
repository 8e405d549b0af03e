using System.Diagnostics.CodeAnalysis;

namespace EVRARO.Editing;

/// <summary>작업표 소리 묶음의 메모리 보관.</summary>
/// <remarks>
/// 용량은 들어 있는 것과 채우기 중으로 잡아 둔 몫을 더해 센다(<c>Used = _used + _reserved</c>).
/// 모든 멤버는 잠금 안에서 일한다.
/// </remarks>
public sealed class AudioStore
{
    private System.Collections.Generic.Dictionary<ChunkKey, Entry> _entries { get => _index.Entries; }
    private FailureLog _failed { get => _index.Failed; }
    private readonly object _lock = new();
    private readonly RankedEntries<Entry> _index = new();

    private long _used;
    /// <summary>채우기 중인 덩어리가 잡아 둔 몫.</summary>
    private long _reserved;
    private long _limit;

    public AudioStore(long limitBytes)
    {
        _limit = System.Math.Max(0, limitBytes);
    }

    public long Limit
    {
        get { lock (_lock) return _limit; }
        set { lock (_lock) _limit = System.Math.Max(0, value); }
    }

    public long Used { get { lock (_lock) return _used + _reserved; } }
    public int ChunksHeld { get { lock (_lock) return _entries.Count; } }

    /// <summary>덩어리마다 순위와 들일 수 있는 한도를 정한다.</summary>
    public void SetRanks(System.Collections.Generic.IReadOnlyDictionary<ChunkKey, long> ranks, long admitLimit)
    {
        lock (_lock) _index.SetRanks(ranks, admitLimit);
    }

    /// <summary>메모리에 있는지.</summary>
    public bool Has(ChunkKey key)
    {
        lock (_lock) return _entries.ContainsKey(key);
    }

    /// <summary>있으면 표본을 돌려주고 최근에 쓴 것으로 적는다.</summary>
    public bool TryGet(ChunkKey key, out float[] samples)
    {
        lock (_lock)
        {
            if (_entries.TryGetValue(key, out var entry))
            {
                _index.Touch(entry);
                samples = entry.Samples;
                return true;
            }
        }
        samples = System.Array.Empty<float>();
        return false;
    }

    /// <summary>필요하면 순위가 낮은 것을 밀어내고 자리를 잡는다. 잡지 못하면 거짓.</summary>
    public bool Reserve(ChunkKey key, long bytes)
    {
        lock (_lock)
        {
            if (_entries.ContainsKey(key)) return false;
            // The index decides whether this rank may enter at all; a refused key never evicts
            // anything.
            if (!_index.Admits(key, out var incoming)) return false;
            // Evict until the reservation fits, counting other in-flight reservations; if no
            // lower-ranked victim is left, nothing is reserved.
            while (_used + _reserved + bytes > _limit)
            {
                if (_index.FindVictim(incoming, key) is not { } victim) return false;
                Free(victim);
            }
            _reserved += bytes;
            return true;
        }
    }

    public void Unreserve(long bytes)
    {
        lock (_lock) _reserved = System.Math.Max(0, _reserved - bytes);
    }

    /// <summary>채운 자료를 보관한다. 이미 있는 덩어리면 버린다.</summary>
    public void Put(ChunkKey key, float[] samples)
    {
        // Four bytes per float sample, matching the reservation made for it.
        var bytes = (long)samples.Length * 4;
        lock (_lock)
        {
            // The reservation is released even for a duplicate key, so an already stored chunk
            // does not keep its reserved bytes forever.
            _reserved = System.Math.Max(0, _reserved - bytes);
            // A successful fill clears any failure record before the duplicate check.
            _failed.Succeeded(key);
            if (_entries.ContainsKey(key)) return;
            var entry = new Entry(samples);
            _index.Touch(entry);
            _entries[key] = entry;
            _used += bytes;
        }
    }

    /// <summary>이 덩어리를 채우지 못했다고 적는다.</summary>
    public void MarkFailed(ChunkKey key)
    {
        lock (_lock) _failed.Mark(key);
    }

    /// <summary>채우지 못했다고 적힌 덩어리인지.</summary>
    public bool IsFailed(ChunkKey key)
    {
        lock (_lock) return _failed.IsFailed(key);
    }

    /// <summary>실패 기록을 모두 지운다.</summary>
    public void ClearFailed()
    {
        lock (_lock) _failed.Clear();
    }

    /// <summary>실패한 덩어리를 다시 시도할 수 있게 한다.</summary>
    public void RetryFailed()
    {
        lock (_lock) _failed.Rearm();
    }

    /// <summary>다음 재시도까지 남은 시간. 기다리는 것이 없으면 null.</summary>
    public long? NextRetryIn()
    {
        lock (_lock) return _failed.NextRetryIn();
    }

    /// <summary>실패한 덩어리를 다시 시도하기까지 기다리는 밀리초.</summary>
    public long RetryDelayMs
    {
        get { lock (_lock) return _failed.RetryDelayMs; }
        set { lock (_lock) _failed.RetryDelayMs = System.Math.Max(0, value); }
    }

    /// <summary>남길 범위 밖의 덩어리를 보관에서 비운다.</summary>
    public int Trim(long keepBelow)
    {
        lock (_lock)
        {
            var drop = _index.Outside(keepBelow);
            foreach (var key in drop) Free(key);
            return drop.Count;
        }
    }

    public void Clear()
    {
        // Reservations are kept, so in-flight fills still count against the limit.
        lock (_lock) { _entries.Clear(); _used = 0; }
    }

    private void Free(ChunkKey key)
    {
        if (_entries.Remove(key, out var entry)) _used -= (long)entry.Samples.Length * 4;
    }

    private sealed class Entry : RankedEntry
    {
        public readonly float[] Samples;
        public Entry(float[] samples) { Samples = samples; }
    }
}
