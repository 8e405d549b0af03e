using System.Security.Cryptography;
using System.Text;

namespace EVRARO.Editing;

/// <summary>The identity of a chunk's content: equal descriptions give equal keys, on every run.</summary>
public readonly record struct ChunkKey(UInt128 Value)
{
    /// <summary>A chunk that draws or sounds nothing.</summary>
    public static ChunkKey Empty => default;

    public bool IsEmpty => Value == UInt128.Zero;

    /// <summary>The first 128 bits of the description's SHA-256; never <see cref="Empty"/>.</summary>
    public static ChunkKey Of(string description)
    {
        Span<byte> hash = stackalloc byte[32];
        SHA256.HashData(Encoding.UTF8.GetBytes(description), hash);
        var value = new UInt128(BitConverter.ToUInt64(hash), BitConverter.ToUInt64(hash[8..]));
        return new(value == UInt128.Zero ? UInt128.One : value);
    }
}

/// <summary>Keys by description, kept from one plan to the next, so a replan hashes only what an edit changed.</summary>
public sealed class ChunkKeyCache
{
    private readonly object _lock = new();
    private Dictionary<string, ChunkKey> _keys = new(StringComparer.Ordinal);

    /// <summary>Runs <paramref name="body"/> with a key function over <paramref name="context"/>; descriptions the run did not use are forgotten.</summary>
    public T Run<T>(SliceContext context, Func<Func<TrackKind, long, int, ChunkKey>, T> body)
    {
        lock (_lock)
        {
            var used = new Dictionary<string, ChunkKey>(StringComparer.Ordinal);
            var result = body((kind, start, count) =>
            {
                if (context.Describe(kind, start, count) is not { } description) return ChunkKey.Empty;
                if (used.TryGetValue(description, out var key)) return key;
                if (!_keys.TryGetValue(description, out key)) key = ChunkKey.Of(description);
                return used[description] = key;
            });
            _keys = used;
            return result;
        }
    }
}
