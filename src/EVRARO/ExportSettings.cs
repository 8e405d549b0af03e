/*
 * Records that carry one export's settings: the container, quality and scale format, the size and
 * recording profile of a single conversion, and a project export request with its range, output,
 * crop, captions and timecode.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EVRARO;

/// <summary>출력 규격 — 컨테이너와 화질, 크기 비율(%).</summary>
public sealed record ExportFormat(string Container = "mp4", int Quality = 100, int Scale = 100)
{
    public const int MinPercent = 10;

    /// <summary>
    /// Looked up from the Container string on every access; Extension reads through it.
    /// </summary>
    public Editing.ExportContainer Kind => Editing.ExportContainers.Get(Container);

    public string Extension => Kind.Extension;
}

/// <summary>한 번의 변환에 쓸 크기와 녹화 설정.</summary>
public sealed record ExportPlan(int Width, int Height, RecordingOptions Profile);

/// <summary>프로젝트 내보내기 요청.</summary>
public sealed record ProjectExportRequest(Editing.Project Project, long From, long To, string Output, bool Mute, Editing.PixelRect? Crop, bool Captions,
    TimecodeOptions Timecode, ExportFormat? Format = null, RecordingOptions? Profile = null)
{
    /// <summary>
    /// These init-only flags sit outside the positional parameters, so they stay false unless an
    /// object initializer sets them.
    /// </summary>
    public bool CaptionTrack { get; init; }
    public bool PartialBurn { get; init; }
    public bool SnapCuts { get; init; }
}
