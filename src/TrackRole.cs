namespace EVRARO.Editing;

/// <summary>What a track holds: one role per track.</summary>
public enum TrackRole { Picture, Sound, Text }

/// <summary>One row of <see cref="TrackKinds"/>.</summary>
public interface ITrackKind
{
    Type ClipType { get; }
}
