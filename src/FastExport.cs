namespace EVRARO.Editing;

/// <summary>Saving by copying the sources' own streams, re-encoding only where a copy cannot reach.</summary>
public static class FastExport
{
    public static IReadOnlyList<string> Reasons(ProjectExportRequest request) => throw new NotImplementedException();

    public static IReadOnlyList<PieceCut> PieceCuts(ProjectExportRequest request) => throw new NotImplementedException();

    public static bool SnapsCuts(ProjectExportRequest request) => throw new NotImplementedException();

    public static bool CanBurnPart(ProjectExportRequest request) => throw new NotImplementedException();

    public static double BurnSeconds(ProjectExportRequest request, MediaSource source) => throw new NotImplementedException();

    public static string EdgeEncoder(string codec, int width, int height) => throw new NotImplementedException();

    public static Task<FastExportResult> RunAsync(ProjectExportRequest request, IProgress<double>? progress, CancellationToken token)
        => throw new NotImplementedException();

    public static Task RunFfmpegAsync(IReadOnlyList<string> arguments, double total, IProgress<double>? progress, CancellationToken token)
        => throw new NotImplementedException();
}
