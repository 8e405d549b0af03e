using System.Buffers;
using System.Collections.Immutable;
using System.IO.MemoryMappedFiles;
using System.Numerics;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace EVRARO.Editing;

/// <summary>The one result shape every whole-file operation shares: an open
/// project plus already-rendered, user-ready notice lines and the facts a
/// caller branches on. Notices stay strings so this type never grows a field
/// per condition.</summary>
public sealed record ProjectLoad(Project Project, ImmutableArray<string> Notices,
    int? MigratedFrom, ImmutableArray<string> OfflineSources,
    ImmutableArray<string> ChangedSources);
