using NAudio.Wave;

namespace EVRARO.Editing;

/// <summary>
/// 프로젝트의 소리를 타임라인 순서대로 이어 붙여 출력 장치로 보내는 원천.
///
/// <para>
/// 조각은 <see cref="ChunkPlan"/>의 소리 목록을 따른다 — 빈 조각, 읽기에 실패한 원천, 계획이 없는 자리는 조용하다.
/// </para>
///
/// <para>
/// 출력기는 이 원천을 당기기만 하고, 조각을 고르는 일은 하지 않는다. 미리 읽힌 소리(<see cref="AudioStore"/>)만 돌려주며,
/// 아직 없으면 나머지를 조용히 채우고 <see cref="Starving"/>을 올린다.
/// </para>
/// </summary>
public sealed class PreviewSampleProvider : ISampleProvider
{
    /// <summary><see cref="Note"/>가 쌓아 두는 조각 상한 — 다 비워지지 않을 때 무한히 자라지 않게.</summary>
    private const int MaxSegments = 512;

    private readonly int _channels;
    private readonly AudioStore _store;
    private readonly Func<ChunkPlan> _plan;
    private readonly object _lock = new();
    private readonly List<Segment> _segments = [];
    // 타임라인상의 위치(프레임), 재생 구간, 장치에 낸 프레임 수, 반복(loop),
    // 끝남(ended), 원천을 기다리는 중(starving). 전부 _lock 안에서만 고친다.
    private long _position;
    private long _from;
    private long _to;
    private long _written;
    private bool _loop;
    private bool _ended;
    private bool _starving;

    public PreviewSampleProvider(int sampleRate, int channels, AudioStore store, Func<ChunkPlan> plan)
    {
        _channels = Math.Max(1, channels);
        _store = store;
        _plan = plan;
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(Math.Max(1, sampleRate), _channels);
    }

    public WaveFormat WaveFormat { get; }

    /// <summary>장치에 낸 프레임 수.</summary>
    public long Written { get { lock (_lock) return _written; } }

    /// <summary>타임라인상의 위치(프레임).</summary>
    public long Position { get { lock (_lock) return _position; } }

    /// <summary>새로 재생을 시작한다 — 낸 길이와 위치, 구간·반복·끝남을 정한다. <see cref="SetRange"/>는 순간 이동 없이 구간만 바꾼다.</summary>
    public void Start(long position, long from, long to, bool loop)
    {
        lock (_lock)
        {
            _position = position;
            SetRange(from, to, loop);
            _ended = false;
            _starving = false;
            _written = 0;
            _segments.Clear();
        }
    }

    /// <summary>재생 구간과 반복만 바꾼다 — 위치는 그대로 두고, 반복이거나 아직 구간 끝 전이면 끝남을 푼다.</summary>
    public void SetRange(long from, long to, bool loop)
    {
        lock (_lock)
        {
            _from = from;
            _to = to;
            _loop = loop;
            if (loop || _position < to) _ended = false;
        }
    }

    public int Read(float[] buffer, int offset, int count)
    {
        // Counts whole frames; a trailing partial frame in count is zeroed after the loop.
        var wanted = count / _channels;
        lock (_lock)
        {
            // The plan is fetched once per call under the lock, so one Read uses a single
            // consistent plan even if a new one is published meanwhile.
            var plan = _plan();
            var written = _written;
            var done = 0;
            // Cleared at the start of each Read, so Starving reports only the most recent call.
            _starving = false;

            while (done < wanted)
            {
                var n = wanted - done;
                var at = offset + done * _channels;
                if (_ended)
                {
                    Silence(buffer, at, n);
                    // After the end the timeline stays put, so the silence is recorded as a
                    // non-moving segment and the position does not advance.
                    Note(written, n, _position, false);
                    written += n;
                    break;
                }
                if (_position >= _to)
                {
                    // Loops only when the range is non-empty; with to at or before from the
                    // provider ends at max(from, to) instead of spinning forever.
                    if (_loop && _to > _from) _position = _from;
                    else { _position = Math.Max(_from, _to); _ended = true; }
                    continue;
                }
                // Never read past the range end; the next pass handles the wrap or end.
                var take = (int)Math.Min(n, _to - _position);
                var i = plan?.AudioIndexAtSample(_position) ?? -1;
                if (plan is null || i < 0)
                {
                    Silence(buffer, at, take);
                    Note(written, take, _position, true);
                    written += take;
                    _position += take;
                    done += take;
                    continue;
                }
                var p = plan.Audio[i];
                // Also clip to the end of this audio piece so the next piece is looked up on the
                // following pass.
                take = (int)Math.Min(take, p.SampleEnd - _position);
                if (p.IsEmpty || _store.IsFailed(p.Key))
                {
                    Silence(buffer, at, take);
                    Note(written, take, _position, true);
                    written += take;
                    _position += take;
                    done += take;
                    continue;
                }
                if (!_store.TryGet(p.Key, out var data))
                {
                    // Fill the rest of the request with silence and stop without advancing the
                    // position, so playback resumes at the same timeline sample when the data
                    // arrives.
                    _starving = true;
                    Silence(buffer, at, n);
                    Note(written, n, _position, false);
                    written += n;
                    break;
                }
                // Offset in interleaved samples into the piece's data, e.g. position 1000, piece
                // start 400, 2 channels gives 1200.
                var from = (int)(_position - p.SampleStart) * _channels;
                var got = Math.Clamp(data.Length - from, 0, take * _channels);
                data.AsSpan(Math.Min(from, data.Length), got).CopyTo(DeviceBuffer(buffer, at, got));
                // Stored data shorter than the piece leaves a tail that is zeroed rather than left
                // with stale device data.
                if (got < take * _channels) DeviceBuffer(buffer, at + got, take * _channels - got).Clear();
                Note(written, take, _position, true);
                written += take;
                _position += take;
                done += take;
            }

            var rest = count - wanted * _channels;
            if (rest > 0) DeviceBuffer(buffer, offset + wanted * _channels, rest).Clear();
            _written = written;
        }
        // Always reports the full count so the device never sees end of stream; the end is
        // signalled through Ended.
        return count;
    }

    /// <summary>
    /// 장치가 이 시점에 내고 있는 프레임의 타임라인상 위치. 기록된 조각이 없으면 <c>null</c>.
    /// <para>
    /// <paramref name="device"/>는 <see cref="Written"/>과 같은 기준의 장치 위치(프레임).
    /// <paramref name="waiting"/>은 원천을 기다리며 같은 자리에 머문 조각이고 아직 끝나지 않았을 때 <c>true</c>.
    /// </para>
    /// </summary>
    public long? TimelineAt(long device, out bool waiting)
    {
        lock (_lock)
        {
            waiting = false;
            if (_segments.Count == 0) return null;
            // Clamped so a device position beyond what was written maps into the last recorded
            // segment.
            device = Math.Clamp(device, 0, _written);
            var at = 0;
            while (at + 1 < _segments.Count && _segments[at + 1].Device <= device) at++;
            // Segments wholly before the device position are dropped, so later calls must not ask
            // for earlier positions.
            if (at > 0) _segments.RemoveRange(0, at);
            var segment = _segments[0];
            var inside = Math.Clamp(device - segment.Device, 0, segment.Length);
            if (!segment.Moving)
            {
                // A paused segment means waiting only while playback has not ended and the
                // timeline is still before the range end.
                waiting = !_ended && segment.Timeline < _to;
                return segment.Timeline;
            }
            return segment.Timeline + inside;
        }
    }

    /// <summary>마지막 <see cref="Read"/>에서 원천을 기다리느라 조용히 보냈는가 — 디코딩이 따라붙지 못한 증거.</summary>
    public bool Starving { get { lock (_lock) return _starving; } }

    /// <summary>끝까지 읽혔는가 — 범위 끝에 닿아 더 낼 소리가 없다.</summary>
    public bool Ended { get { lock (_lock) return _ended; } }

    private void Silence(float[] buffer, int at, int frames) => DeviceBuffer(buffer, at, frames * _channels).Clear();

    private static Span<float> DeviceBuffer(float[] buffer, int at, int count) => buffer.AsSpan(at, count);

    /// <summary>조각 기록 — 이어지는 조각이면 합치고, 조각 상한이면 앞쪽을 버린다.</summary>
    private void Note(long device, long length, long timeline, bool moving)
    {
        if (length <= 0) return;
        if (_segments.Count > 0)
        {
            var last = _segments[^1];
            // Merges only when device positions are contiguous and the timeline either continues
            // by the same length or stays at the same point.
            if (last.Moving == moving && last.Device + last.Length == device &&
                (moving ? last.Timeline + last.Length == timeline : last.Timeline == timeline))
            {
                _segments[^1] = last with { Length = last.Length + length };
                return;
            }
        }
        _segments.Add(new Segment(device, length, timeline, moving));
        // Drops the oldest segments, so a device position lagging more than 512 segments behind
        // maps to the oldest kept one.
        if (_segments.Count > MaxSegments) _segments.RemoveRange(0, _segments.Count - MaxSegments);
    }

    /// <summary>장치에 낸 한 구간 — 장치 위치와 타임라인(타임라인이 멈춰 있으면 <c>Moving = false</c>).</summary>
    private readonly record struct Segment(long Device, long Length, long Timeline, bool Moving);
}
