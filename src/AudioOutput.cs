using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace EVRARO.Editing;

/// <summary>소리 장치로 <see cref="PreviewSampleProvider"/> 소리를 낸다.</summary>
/// <remarks>
/// 장치를 켜고 끄는 일은 처리 스레드 하나가 맡고, 다른 스레드는 뜻만 적는다.
/// </remarks>
public sealed class AudioOutput : IAudioClockSource, System.IDisposable
{
    private readonly PreviewSampleProvider _provider;
    private readonly IAudioDevice _device;
    /// <summary>보고하는 값에서 장치 출력 지연만큼 빼는 표본 수.</summary>
    private readonly long _delaySamples;
    private readonly object _lock = new();
    private readonly System.Threading.Thread _thread;
    private readonly System.Threading.AutoResetEvent _signal = new(false);
    private volatile bool _failed;
    /// <summary>마지막으로 낸 뜻. 처리 스레드는 잠금 안에서 읽는다.</summary>
    private bool _wantPlay;
    private bool _wantLoop;
    private bool _quit;
    private long _wantAt, _wantFrom, _wantTo;
    private int _wanted;
    private int _done;
    private bool _held;
    private bool _disposed;
    private long? _reported;

    /// <summary>켜져 있고 처리 스레드가 마지막 뜻을 따라잡았으면 참.</summary>
    private bool Running { get => !_disposed && !_held && _wantPlay && System.Threading.Volatile.Read(ref _done) == _wanted; }

    /// <summary>장치가 지금 내는 자리에서 자료가 모자라는지.</summary>
    /// <remarks>
    /// 장치 위치를 모르면 <see cref="PreviewSampleProvider"/>의 판단을 따른다.
    /// </remarks>
    public bool Starving
    {
        get
        {
            if (!Running) return false;
            if (_device.Played is not { } played) return _provider.Starving;
            // The device count includes its own output latency; subtracting _delaySamples and
            // clamping at zero keeps early reads from going negative.
            _provider.TimelineAt(System.Math.Max(0, played - _delaySamples), out var starving);
            return starving;
        }
    }

    /// <summary>장치가 지금 내는 작업표 표본 위치. 돌고 있지 않거나 알 수 없으면 null.</summary>
    public long? TimelineSample
    {
        get
        {
            if (!Running) return null;
            if (_device.Played is not { } played) return null;
            var now = _provider.TimelineAt(System.Math.Max(0, played - _delaySamples), out _);
            // Remembered so Hold(true) can stop at the position last shown rather than the
            // original start.
            if (now is { } v) _reported = v;
            return now;
        }
    }

    private AudioOutput(PreviewSampleProvider provider, IAudioDevice device, System.TimeSpan extraDelay)
    {
        _provider = provider;
        _device = device;
        // Delay in samples, e.g. 0.05 s at 48000 Hz gives 2400; a negative delay is clamped to
        // zero.
        _delaySamples = (long)System.Math.Max(0, extraDelay.TotalSeconds * provider.WaveFormat.SampleRate);
        _thread = new System.Threading.Thread(Run) { IsBackground = true, Name = "AX 미리보기 소리 장치" };
        _thread.Start();
    }

    /// <summary>WASAPI 장치를 열어 만든다. 열지 못하면 null과 오류 문구를 돌려준다.</summary>
    public static AudioOutput? TryCreate(PreviewSampleProvider provider, string? deviceId, int latencyMs,
        System.TimeSpan extraDelay, out string? error)
    {
        var dev = WasapiDevice.TryOpen(provider, deviceId, latencyMs, out error);
        return dev == null ? null : new AudioOutput(provider, dev, extraDelay);
    }

    /// <summary>주어진 장치로 만든다.</summary>
    public static AudioOutput ForDevice(PreviewSampleProvider provider, IAudioDevice device,
        System.TimeSpan extraDelay = default)
    {
        System.ArgumentNullException.ThrowIfNull(provider);
        System.ArgumentNullException.ThrowIfNull(device);
        return new AudioOutput(provider, device, extraDelay);
    }

    /// <summary>처리 스레드나 장치가 실패했는지.</summary>
    public bool Failed { get => _failed || _device.Failed; }

    /// <summary>
    /// <paramref name="position"/>에서 시작한다. <paramref name="from"/>·<paramref name="to"/>는
    /// 재생 범위다.
    /// </summary>
    public void Start(long position, long from, long to, bool loop)
    {
        if (_disposed) return;
        _held = false;
        Want(true, position, from, to, loop);
    }

    /// <summary>내던지지 않고 재생 범위만 고친다.</summary>
    public void SetRange(long from, long to, bool loop)
    {
        if (_disposed) return;
        lock (_lock)
        {
            (_wantFrom, _wantTo, _wantLoop) = (from, to, loop);
            _provider.SetRange(from, to, loop);
        }
    }

    /// <summary>재생을 잠시 붙들거나 놓는다.</summary>
    /// <remarks>
    /// 붙들 때는 마지막으로 보고된 위치(없으면 마지막으로 뜻한 위치)에서 멈추고, 놓으면 그 자리에서 다시 낸다.
    /// 멈춰 있을 때는 붙들지 않으므로 놓아도 소리를 내지 않는다.
    /// </remarks>
    public void Hold(bool hold)
    {
        if (_disposed || hold == _held || (hold && !_wantPlay)) return;
        _held = hold;
        if (hold)
        {
            // Holding re-posts a stop request at the last reported position, so releasing resumes
            // from there.
            Want(false, _reported ?? _wantAt, _wantFrom, _wantTo, _wantLoop);
        }
        else
        {
            Want(true, _wantAt, _wantFrom, _wantTo, _wantLoop);
        }
    }

    /// <summary>장치를 멈춘다.</summary>
    /// <remarks>
    /// 장치 정지는 처리 스레드가 한다. 이미 멈추었으면 아무 것도 하지 않는다.
    /// </remarks>
    public void Stop()
    {
        if (_disposed) return;
        _held = false;
        if (!_wantPlay) return;
        Want(false, _wantAt, _wantFrom, _wantTo, _wantLoop);
    }

    private void Want(bool play, long at, long from, long to, bool loop)
    {
        // Any pending request makes the old reported position stale.
        _reported = null;
        lock (_lock)
        {
            (_wantPlay, _wantAt, _wantFrom, _wantTo, _wantLoop) = (play, at, from, to, loop);
            // Every request increments the counter even if the values match, so the thread always
            // restarts the device for it.
            _wanted++;
        }
        _signal.Set();
    }

    private void Run()
    {
        var done = 0;
        while (true)
        {
            // Background thread that owns all device start and stop calls; other threads only bump
            // _wanted and signal, so each wish is applied here in order and rapid Start/Stop calls
            // collapse to the latest one.
            _signal.WaitOne();
            while (true)
            {
                int wanted;
                bool play, quit;
                // Snapshot under the lock; quit is checked before the wanted/done comparison so
                // Dispose wins even when a play request is pending.
                lock (_lock) (wanted, play, quit) = (_wanted, _wantPlay, _quit);
                if (quit)
                {
                    try { _device.Stop(); } catch (System.Exception ex) when (
                        ex is not System.OutOfMemoryException) { }
                    return;
                }
                // Nothing new since the last applied request: go back to waiting on the signal.
                if (wanted == done) break;
                try
                {
                    // Always stop first, so a restart at a new position never overlaps the old
                    // stream.
                    _device.Stop();
                    if (play)
                    {
                        lock (_lock)
                        {
                            // A newer request arrived while stopping; skip this one without
                            // marking it done, so the loop re-reads and applies the latest.
                            if (_wanted != wanted) continue;
                            // Provider start happens under the lock so position and range come
                            // from the same request that passed the _wanted check.
                            _provider.Start(_wantAt, _wantFrom, _wantTo, _wantLoop);
                        }
                        _device.Play();
                    }
                }
                catch (System.Exception ex) when (ex is not System.OutOfMemoryException)
                {
                    // A failed request still counts as done below, otherwise Running would stay
                    // false forever and the loop would retry the same failure.
                    _failed = true;
                }
                done = wanted;
                // Published with a volatile write because Running reads _done from other threads
                // without the lock.
                System.Threading.Volatile.Write(ref _done, done);
            }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        lock (_lock)
        {
            _quit = true;
            _wanted++;
        }
        _signal.Set();
        // 처리 스레드가 제때 물러나지 않으면 아직 장치를 쓰고 있을 수 있으므로 놓지 않는다.
        if (!_thread.Join(1000)) return;
        _signal.Dispose();
        _device.Dispose();
    }

}

/// <summary>공유 모드 WASAPI 소리 장치 출력 하나.</summary>
/// <remarks>
/// 이 안에서만 <see cref="IWavePlayer"/>와 CoreAudio 형식을 쓴다.
/// </remarks>
internal sealed class WasapiDevice : IAudioDevice
{
    private readonly MMDevice _device;
    private readonly WasapiOut _output;
    private readonly int _sampleRate;
    private volatile bool _failed;

    /// <summary>재생이 예외로 멈추었거나 위치를 읽지 못했는지.</summary>
    public bool Failed { get => _failed; }

    private WasapiDevice(MMDevice device, WasapiOut output, int sampleRate)
    {
        _device = device;
        _output = output;
        _sampleRate = sampleRate;
        // Only an exception-bearing stop marks failure; a normal Stop raises this event too.
        _output.PlaybackStopped += (_, e) => { if (e.Exception != null) _failed = true; };
    }

    public static WasapiDevice? TryOpen(PreviewSampleProvider provider, string? deviceId, int latencyMs,
        out string? error)
    {
        error = null;
        MMDevice? device = null;
        WasapiOut? output = null;
        try
        {
            device = AudioDevices.Resolve(deviceId, DataFlow.Render);
            if (device == null)
            {
                error = "소리 장치를 찾지 못했습니다.";
                return null;
            }
            // 공유 모드: 다른 앱 소리를 막지 않도록 배타 잠금을 쓰지 않는다.
            output = new WasapiOut(device, AudioClientShareMode.Shared, false,
                System.Math.Clamp(latencyMs, 20, 500));
            output.Init(provider);
            return new WasapiDevice(device, output, provider.WaveFormat.SampleRate);
        }
        catch (System.Exception ex) when (
            ex is System.Runtime.InteropServices.COMException or
                System.InvalidOperationException or System.ArgumentException or
                System.NotSupportedException or System.FormatException)
        {
            error = ex.Message;
            // Partly opened objects are released here because no WasapiDevice takes ownership of
            // them.
            output?.Dispose();
            device?.Dispose();
            return null;
        }
    }

    /// <summary>장치가 지금까지 낸 표본 수. 재생 중이 아니거나 읽지 못하면 null.</summary>
    public long? Played
    {
        get
        {
            if (_output.PlaybackState != PlaybackState.Playing) return null;
            try
            {
                var bytes = _output.GetPosition();
                var format = _output.OutputWaveFormat;
                return format.AverageBytesPerSecond <= 0
                    ? null
                    : (long)((System.Int128)bytes * _sampleRate / format.AverageBytesPerSecond);
            }
            catch (System.Exception ex) when (
                ex is System.Runtime.InteropServices.COMException or
                    System.InvalidOperationException or System.NullReferenceException)
            {
                _failed = true;
                return null;
            }
        }
    }

    public void Play()
    {
        _output.Play();
    }

    public void Stop()
    {
        _output.Stop();
    }

    public void Dispose()
    {
        try { _output.Stop(); }
        catch (System.Exception ex) when (ex is System.Runtime.InteropServices.COMException or
            System.InvalidOperationException) { }
        _output.Dispose();
        _device.Dispose();
    }
}
