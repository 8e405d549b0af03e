using NAudio.CoreAudioApi;

namespace EVRARO.Editing;

/// <summary>A sound card that pulls the provider it was opened on.</summary>
public interface IAudioDevice : IDisposable
{
    /// <summary>Sample frames the card has played since it last started; null when not playing or unknown.</summary>
    long? Played { get; }

    bool Failed { get; }

    void Play();

    void Stop();
}

/// <summary>The clock the video is held to: the timeline sample being heard now.</summary>
public interface IAudioClockSource
{
    long? TimelineSample { get; }

    bool Starving { get; }
}

/// <summary>The WASAPI endpoints of this machine.</summary>
public static class AudioDevices
{
    /// <summary>The endpoint with <paramref name="id"/>, or the default one when the id is null or gone.</summary>
    public static MMDevice? Resolve(string? id, DataFlow flow)
    {
        using var enumerator = new MMDeviceEnumerator();
        if (!string.IsNullOrEmpty(id))
        {
            foreach (var device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
            {
                if (device.ID == id) return device;
                device.Dispose();
            }
        }
        return enumerator.HasDefaultAudioEndpoint(flow, Role.Multimedia)
            ? enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia) : null;
    }
}
