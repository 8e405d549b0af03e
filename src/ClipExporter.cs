namespace EVRARO.Editing;

/// <summary>Saving by rendering the whole range anew through <see cref="RenderCompiler"/>.</summary>
public static class ClipExporter
{
    public static ExportPlan Plan(RecordingOptions profile, (int Width, int Height) size, PixelRect? crop, ExportFormat format)
        => throw new NotImplementedException();

    public static long EstimateBytes(RecordingOptions profile, double seconds, bool mute) => throw new NotImplementedException();

    public static Task RunAsync(ProjectExportRequest request, IProgress<double>? progress, CancellationToken token)
        => throw new NotImplementedException();
}
