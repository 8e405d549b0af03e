/*
 * Immutable record describing one imported media file: identity, stream metadata, colour, bitrates
 * and still/loop settings, serialized with System.Text.Json. Loops, IsOffline and ResolvedPath are
 * runtime-only and never written or read, so a freshly deserialized source has an empty
 * ResolvedPath and reports offline until something sets it. Properties this type does not declare
 * are captured in Extra on read and emitted again on write.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace EVRARO.Editing;

public sealed record MediaSource
   {
   //--- IDENTITY -------------------------------------------------------------

   public string Id       { get; init; } = "";

   public string Path     { get; init; } = "";

   public string AbsolutePath { get; init; } = "";

   public string Name     { get; init; } = "";

   public long   Size     { get; init; }

   public DateTime Modified { get; init; }

   //--- STREAM METADATA ------------------------------------------------------

   public double Duration { get; init; }

   public int    Width    { get; init; }

   public int    Height   { get; init; }

   public FrameRate FrameRate { get; init; } = FrameRate.Default;

   public bool   HasVideo { get; init; }

   public bool   HasAudio { get; init; }

   public string Codec    { get; init; } = "";

   // COLOUR: "" = unknown.

   public string ColorMatrix { get; init; } = "";

   public bool   FullRange   { get; init; }

   // ENCODING TELEMETRY: 0 = unmeasured (omitted on write).

   [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
   public int VideoBitrate { get; init; }

   [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
   public int AudioBitrate { get; init; }

   public bool   Still       { get; init; }

   public double LoopSeconds { get; init; }       // nonzero: a LOOPED source

   [JsonIgnore]
   public bool Loops => LoopSeconds > 0;

   /// <summary>
   /// Not serialized, so it stays empty after loading; IsOffline below turns on exactly this
   /// emptiness.
   /// </summary>
   [JsonIgnore]
   public string ResolvedPath { get; init; } = "";

   [JsonIgnore]
   public bool IsOffline => string.IsNullOrEmpty(ResolvedPath);

   // Foreign data survives round-trips: what this build does not read is kept and written back.

   [JsonExtensionData]
   public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; init; }
   }
