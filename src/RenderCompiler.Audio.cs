/*
 * Builds the audio half of the filter graph. Each enabled sound track is cut into slices: audio
 * clips become pieces and gaps become silence of the same sample count. A track's pieces are
 * concatenated into one bus, and all buses are mixed and conformed to fltp at the sequence's
 * sample rate and layout under AudioOut.
 */
namespace EVRARO.Editing;

public sealed partial class RenderCompiler
{
    private sealed partial class Session
    {
        // ---------- audio ----------
        private string? ComposeAudio()
        {
            var buses = new List<string>();
            foreach (var track in project.Tracks.Where(t => TrackKinds.RoleOf(t.Kind) is TrackRole.Sound && t.Enabled))
            {
                var slices = Slices(track);
                // A track whose slices are all gaps adds no bus, so a range without any audio clip
                // makes the method return null.
                if (slices.All(s => s.Clip is null))
                    continue;
                var pieces = slices.Select(s => s.Clip is AudioClip audioClip ? AudioPiece(audioClip, s) : Silence(s)).ToList();
                buses.Add(pieces.Count == 1 ? pieces[0]
                    : graph.Chain(pieces, $"concat=n={pieces.Count}:v=0:a=1,asettb=1/{sampleRate},asetpts=N", graph.Label("t")));
            }
            if (buses.Count == 0)
                return null;
            var mix = buses.Count == 1 ? "anull"
                : $"amix=inputs={buses.Count}:normalize=0:duration=longest:dropout_transition=0";
            return graph.Chain(buses, $"{mix},aformat=sample_fmts=fltp:sample_rates={sampleRate}:channel_layouts={layout}", AudioOut);
        }

        // ---------- audio pieces ----------
        private string Silence(Slice slice) => graph.Source(
            $"anullsrc=r={sampleRate}:cl={layout},aformat=sample_fmts=fltp:sample_rates={sampleRate}:channel_layouts={layout}," +
            $"atrim=end_sample={Samples(slice)}", graph.Label("s"));
    }
}
