/*
 * Describes the containers an export can be written to: extension, muxer, header placement, and
 * per-codec substitutes and tags. A fixed two-entry table is looked up by id. Also declares the
 * export result record and the exceptions raised when an export stops or sources are offline.
 */
using System.Collections.Immutable;

namespace EVRARO.Editing;

public sealed record ExportContainer(
        string Id, string Label, string Extension, string Muxer, ExportHeader Header,
        ImmutableDictionary<string, string> Substitutes, ImmutableDictionary<string, string> Tags, string? Note = null)
    {
        /// <summary>
        /// Codecs not listed pass through unchanged; in the mov entry "av1_nvenc" becomes
        /// "hevc_nvenc", while mp4 has no substitutes.
        /// </summary>
        public string CodecFor(string codec) => Substitutes.TryGetValue(codec, out var r) ? r : codec;
        /// <summary>
        /// Null means the container sets no tag for this codec; both entries map hevc_nvenc to
        /// hvc1.
        /// </summary>
        public string? TagFor(string codec) => Tags.TryGetValue(codec, out var r) ? r : null;
    }

    public static class ExportContainers
    {
        static readonly ImmutableDictionary<string, string> None = ImmutableDictionary<string, string>.Empty;

        static readonly ExportContainer[] Table =
        [
            new("mp4", "MP4", ".mp4", "mp4", ExportHeader.MoovFront, None,
                None.Add("hevc_nvenc", "hvc1")),
            new("mov", "MOV", ".mov", "mov", ExportHeader.MoovFront,
                None.Add("av1_nvenc", "hevc_nvenc"),
                None.Add("hevc_nvenc", "hvc1"),
                "MOV 에는 AV1 이 들어가지 않아, AV1 클립은 HEVC 로 굽습니다"),
        ];

        public static ImmutableArray<ExportContainer> All { get; } = Table.ToImmutableArray();
        public static ExportContainer Default => Table[0];

        /// <summary>
        /// Ids are matched ignoring case, so "MOV" finds the mov entry; an unknown or null id falls
        /// back to Default, the mp4 entry, instead of failing.
        /// </summary>
        public static ExportContainer Get(string id)
        {
            foreach (var c in Table)
                if (string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase)) return c;
            return Default;
        }
    }

    /// <summary>Fast Export 가 멈출 때 — 사람이 읽는 이유</summary>
    public sealed class FastExportRefusedException(string reason) : Exception(reason);

    /// <summary>Fast Export 결과</summary>
    public sealed record FastExportResult(int Pieces, double EncodedSeconds, double CopiedSeconds, string Encoder);

    public sealed record PieceCut(MediaSource Source, int Sides);

    /// <summary>Where a container keeps its index: at the front (moov), or wherever its muxer's own options say.</summary>
    public enum ExportHeader { MoovFront, MuxerOption }

    /// <summary>Sources a save needs that cannot be found; nothing is written.</summary>
    public sealed class OfflineSourcesException(IReadOnlyList<MediaSource> sources)
        : Exception("원본을 찾을 수 없습니다 · " + string.Join(", ", sources.Select(s => string.IsNullOrEmpty(s.Name) ? s.Id : s.Name)))
    {
        public IReadOnlyList<MediaSource> Sources { get; } = sources;
    }
