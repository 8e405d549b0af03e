// Stand-in for a sound card (the WASAPI endpoint AudioOutput opens on Windows): it pulls the
// provider's samples on its own thread at real-time pace and counts what it has played, but makes no sound.
using System.Diagnostics;
using NAudio.Wave;

namespace EVRARO.Editing.Stubs;

public sealed class SilentAudioDevice(ISampleProvider provider) : IAudioDevice
{
    /// <summary>How far reading runs ahead of the pace, as a card's buffer does.</summary>
    const double AheadSeconds = 0.02;

    readonly object _lock = new();
    Thread? _thread;
    volatile bool _stop;
    long _played;

    public long? Played => _thread is null ? null : Interlocked.Read(ref _played);

    public bool Failed { get; private set; }

    public void Play()
    {
        lock (_lock)
        {
            if (_thread is not null) return;
            _stop = false;
            Interlocked.Exchange(ref _played, 0);
            _thread = new Thread(Pull) { IsBackground = true, Name = "silent audio device" };
            _thread.Start();
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            if (_thread is null) return;
            _stop = true;
            _thread.Join();
            _thread = null;
        }
    }

    public void Dispose() => Stop();

    void Pull()
    {
        var format = provider.WaveFormat;
        var buffer = new float[format.SampleRate / 50 * format.Channels];
        var clock = Stopwatch.StartNew();
        long read = 0;
        try
        {
            while (!_stop)
            {
                var due = (long)((clock.Elapsed.TotalSeconds + AheadSeconds) * format.SampleRate);
                while (read < due)
                {
                    var frames = (int)Math.Min(due - read, buffer.Length / format.Channels);
                    provider.Read(buffer, 0, frames * format.Channels);
                    read += frames;
                }
                Interlocked.Exchange(ref _played, Math.Min(read, (long)(clock.Elapsed.TotalSeconds * format.SampleRate)));
                Thread.Sleep(5);
            }
        }
        catch (Exception) when (!_stop)
        {
            Failed = true;
        }
    }
}
