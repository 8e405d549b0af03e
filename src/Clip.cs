using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EVRARO.Editing;

/// <summary>One piece on a track: where it sits on the timeline, in frames.</summary>
/// <remarks>Written with a "type" member so a track's clips read back as the kinds they were.</remarks>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(VideoClip), "video")]
[JsonDerivedType(typeof(AudioClip), "audio")]
[JsonDerivedType(typeof(CaptionClip), "caption")]
public abstract record Clip
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public long Start { get; init; }
    public long Length { get; init; }

    [JsonIgnore]
    public long End => Start + Length;

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
}

/// <summary>A clip that plays part of a source, starting <see cref="In"/> frames into it.</summary>
public abstract record MediaClip : Clip
{
    public string SourceId { get; init; } = "";
    public long In { get; init; }

    /// <summary>Clips sharing a link move, cut and trim together; null when unlinked.</summary>
    public string? LinkId { get; init; }

    public Fade? FadeIn { get; init; }
    public Fade? FadeOut { get; init; }
    public ImmutableArray<EffectEntry> Effects { get; init; } = [];
}

public sealed record VideoClip : MediaClip
{
    public Transform Transform { get; init; } = Transform.Identity;
}

public sealed record AudioClip : MediaClip
{
    public double VolumeDb { get; init; }
}

public sealed record CaptionClip : Clip
{
    public string Text { get; init; } = "";
    public CaptionLook Look { get; init; } = new();
}

/// <summary>How a caption is drawn: its anchor and size in sequence pixels, and its colours.</summary>
public sealed record CaptionLook
{
    public double X { get; init; }
    public double Y { get; init; }
    public double Size { get; init; } = 48;
    public bool Bold { get; init; }
    public bool Italic { get; init; }
    public bool Shadow { get; init; }
    public string Color { get; init; } = ProjectRules.DefaultColor;
    public string Outline { get; init; } = ProjectRules.DefaultOutline;

    /// <summary>Outline thickness as a share of the text size.</summary>
    public double OutlineWidth { get; init; } = ProjectRules.DefaultOutlineWidth;

    /// <summary>0 to 100.</summary>
    public double Opacity { get; init; } = 100;
    public CaptionAlign Align { get; init; } = CaptionAlign.Center;

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
}

/// <summary>A ramp at one edge of a media clip, in frames.</summary>
public sealed record Fade
{
    public long Length { get; init; }
    public FadeCurve Curve { get; init; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
}

public enum FadeCurve { Linear }

public enum FadeEdge { In, Out }

public enum ClipEdge { Start, End }

public enum TransformProperty { PositionX, PositionY, Zoom, Rotation, Opacity }
