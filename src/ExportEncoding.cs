/*
 * Carries an export's recording profile and container (mp4 unless given) into the ffmpeg argument
 * builders.
 */
namespace EVRARO.Editing;

public sealed record ExportEncoding(EVRARO.RecordingOptions Profile, string Container = "mp4", bool Mute = false, bool HardwareDecode = true);
