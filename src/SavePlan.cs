using System.Collections.Immutable;

namespace EVRARO.Editing;

/// <summary>
/// The route a save will take, and what it will take to get there. Computed before anything
/// is written, so a long render is asked for once rather than found impossible at the end.
/// </summary>
public sealed record SavePlan(
    SaveRoute Route,
    ImmutableArray<string> Reasons,
    long Bytes,
    long SourceBytes,
    double Seconds,
    string Codec,
    int Bitrate,
    ImmutableArray<SaveFixOption> Fixes,
    double BakeSeconds);

/// <summary>A cheaper way of achieving the save — what it produces, and the time and space it costs.</summary>
public sealed record SaveFixOption(SaveFix Fix, string Label, SaveRoute Route, double Seconds,
    long Bytes, ProjectExportRequest Request);

/// <summary>How a save writes its file, fastest first: the planner compares them.</summary>
public enum SaveRoute { Copy, Partial, Full }

/// <summary>A change to the request that makes a save faster.</summary>
public enum SaveFix { TrackAndNoTimecode, CaptionTrack, RemoveTimecode, PartialBurn, SnapCuts, UseMp4 }
