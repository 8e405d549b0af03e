namespace EVRARO;

/// <summary>The kinds of track; <see cref="Editing.TrackKinds"/> holds what belongs to each.</summary>
public enum TrackKind { Video, Audio, Subtitle }
