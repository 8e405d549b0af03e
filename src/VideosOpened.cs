using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Immutable;

namespace EVRARO.Editing;

/// <summary>
/// Holds the opened session together with the videos that were skipped.
/// </summary>
public sealed record VideosOpened(EditSession Session, ImmutableArray<SkippedVideo> Skipped);

/// <summary>
/// One opened editing session: the project being edited.
/// </summary>
public sealed record EditSession(Project Project);

/// <summary>
/// A video that was not opened, and why.
/// </summary>
public sealed record SkippedVideo(string Path, string Reason);
