using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Immutable;

namespace EVRARO.Editing;

/// <summary>
/// Holds the opened session together with the videos that were skipped.
/// </summary>
public sealed record VideosOpened(EditSession Session, ImmutableArray<SkippedVideo> Skipped);
