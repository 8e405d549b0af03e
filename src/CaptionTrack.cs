using System.Globalization;
using System.IO;
using System.Text;

namespace EVRARO.Editing;

// One subtitle stream per Text track at export or save — multiple languages in one file, every one controllable. Timing off the frame rate (seconds rounded to milliseconds); text is what the editor stored, with line breaks normalised and trimmed.
public static class CaptionTrack
{
    // The language comes from the text, not the track name.
    public static List<CaptionTrackFile> Build(Project project, long from, long to, long shift = 0)
    {
        // Frame counts are turned into seconds only at the end, so cue times stay exact frame
        // offsets until formatting.
        FrameRate frames = project.Sequence.FrameRate;
        List<CaptionTrackFile> tracks = [];
        foreach (Track track in project.Tracks.Where(t => TrackKinds.RoleOf(t.Kind) == TrackRole.Text && t.Enabled))
        {
            StringBuilder text = new();
            int index = 0;
            bool hangul = false;
            // Only cues that overlap the range are taken; one that starts before from or runs past
            // to is clipped to it below.
            foreach (CaptionClip caption in track.Clips.OfType<CaptionClip>().Where(c => c.Start < to && c.End > from).OrderBy(c => c.Start))
            {
                // Times are relative to from and then moved by shift, so a cue at frame from lands
                // at frame shift.
                long cueFrom = Math.Max(caption.Start, from) - from + shift;
                long cueTo = Math.Min(caption.End, to) - from + shift;
                // CRLF is replaced before the lone CR, otherwise each CRLF would become two line
                // breaks.
                string cueText = (caption.Text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim();
                // A cue that is empty after trimming, or has no length after clipping, is skipped
                // and takes no number, so numbering stays 1, 2, 3 without gaps.
                if (cueTo <= cueFrom || cueText.Length == 0) continue;
                // One Hangul syllable anywhere in the track marks the whole track Korean; every
                // other track is "und".
                hangul |= cueText.Any(c => c is >= '가' and <= '힣');
                index++;
                text.Append(index).Append('\n')
                    .Append(Stamp(frames.ToSeconds(cueFrom))).Append(" --> ").Append(Stamp(frames.ToSeconds(cueTo))).Append('\n')
                    .Append(cueText).Append("\n\n");
            }
            // A track with no cue left in the range produces no file.
            if (index != 0) tracks.Add(new(track.Name ?? "", hangul ? "kor" : "und", text.ToString()));
        }
        return tracks;
    }

    // Hours are not wrapped at 24: a timestamp is a duration, not a time of day.
    static string Stamp(double seconds)
    {
        // Negative seconds become zero; rounding to whole milliseconds keeps 1.0005 s from
        // printing as 1.000 through truncation.
        TimeSpan at = TimeSpan.FromMilliseconds(Math.Round(Math.Max(0, seconds) * 1000));
        return FormattableString.Invariant($"{(int)at.TotalHours:00}:{at.Minutes:00}:{at.Seconds:00},{at.Milliseconds:000}");
    }

    public static List<CaptionTrackFile> WriteTemp(List<CaptionTrackFile> files, string stem)
    {
        List<CaptionTrackFile> written = [];
        for (int i = 0; i < files.Count; i++)
        {
            // Files are numbered by position, e.g. stem "x" gives x-caption0.srt, x-caption1.srt.
            string path = FormattableString.Invariant($"{stem}-caption{i}.srt");
            // UTF-8 without a byte order mark, so the first cue number is not preceded by BOM
            // bytes.
            File.WriteAllText(path, files[i].Text, new UTF8Encoding(false));
            written.Add(files[i] with { Path = path });
        }
        return written;
    }

    public static List<string> Inputs(IEnumerable<CaptionTrackFile> files)
    {
        List<string> args = [];
        foreach (CaptionTrackFile file in files) args.AddRange(["-i", file.Path]);
        return args;
    }

    // One stream per file, each with its own language and title; the first is the default.
    public static List<string> Outputs(IReadOnlyList<CaptionTrackFile> files, int first, string container)
    {
        List<string> args = [];
        if (files.Count == 0) return args;
        // Each subtitle file is its own ffmpeg input; with first = 1 and two files this maps 1:0
        // and 2:0.
        for (int i = 0; i < files.Count; i++) args.AddRange(["-map", (first + i).ToString(CultureInfo.InvariantCulture) + ":0"]);
        args.AddRange(["-c:s", "mov_text"]);
        for (int i = 0; i < files.Count; i++)
        {
            string index = i.ToString(CultureInfo.InvariantCulture);
            // The stream index i counts subtitle streams in the output, not inputs; every stream
            // but the first has its default disposition cleared.
            args.AddRange(["-metadata:s:s:" + index, "language=" + files[i].Language, "-disposition:s:" + index, i == 0 ? "default" : "0"]);
            // MP4 and MOV keep a stream's name only as its handler_name.
            if (files[i].Title.Length > 0) args.AddRange(["-metadata:s:s:" + index, "title=" + files[i].Title, "-metadata:s:s:" + index, "handler_name=" + files[i].Title]);
        }
        return args;
    }

    // Each file beside the output: .srt, then .T2.srt, .T3.srt for the next ones.
    public static void WriteBeside(string output, IReadOnlyList<CaptionTrackFile> files)
    {
        for (int i = 0; i < files.Count; i++)
        {
            // For output "a.mp4" this gives a.srt, a.T2.srt, a.T3.srt.
            string path = i == 0
                ? Path.ChangeExtension(output, ".srt")
                : Path.ChangeExtension(output, FormattableString.Invariant($".T{i + 1}.srt"));
            File.WriteAllText(FreePath(path), files[i].Text, new UTF8Encoding(false));
        }
    }

    // A beside-file that is already there is not replaced: _02, _03.
    static string FreePath(string path)
    {
        if (!File.Exists(path)) return path;
        string stem = Path.ChangeExtension(path, null);
        // The loop has no upper bound; _99 is followed by _100.
        for (int n = 2; ; n++)
        {
            string candidate = stem + FormattableString.Invariant($"_{n:00}") + Path.GetExtension(path);
            if (!File.Exists(candidate)) return candidate;
        }
    }

    // Adds the subtitle streams to a finished file: video and audio are copied, and the result replaces the file.
    public static async Task AttachAsync(string file, IReadOnlyList<CaptionTrackFile> files, string container, CancellationToken token)
    {
        if (files.Count == 0) return;
        string folder = Path.GetDirectoryName(Path.GetFullPath(file)) ?? Path.GetTempPath();
        // The dot prefix and random six hex digits keep the temporary files beside the output, on
        // the same volume for the final move, and apart from other runs.
        string stem = Path.Combine(folder, "." + Path.GetFileNameWithoutExtension(file) + ".tracks-" + Guid.NewGuid().ToString("N")[..6]);
        string temp = stem + ".mp4";
        List<CaptionTrackFile> written = WriteTemp(files.ToList(), stem);
        try
        {
            List<string> args = ["-hide_banner", "-nostdin", "-v", "error", "-y", "-progress", "pipe:1", "-nostats", "-i", file];
            args.AddRange(Inputs(written));
            // Input 0 is the finished file; "0:a?" lets a file without audio through instead of
            // failing.
            args.AddRange(["-map", "0:v:0", "-map", "0:a?", "-c:v", "copy", "-c:a", "copy"]);
            args.AddRange(Outputs(written, 1, container));
            args.AddRange(EncodeArguments.Tail(container, temp));
            await FastExport.RunFfmpegAsync(args, 0, null, token).ConfigureAwait(false);
            // The original is replaced only after ffmpeg succeeds; on failure or cancel it stays
            // untouched.
            File.Move(temp, file, true);
        }
        finally
        {
            // The temp MP4 is deleted too; after a successful move it no longer exists, so nothing
            // is removed.
            foreach (string srt in written.Select(f => f.Path).Append(temp))
                try { if (File.Exists(srt)) File.Delete(srt); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}

// One subtitle stream: its title, its language, the SRT text, and where it was written.
public sealed record CaptionTrackFile(string Title, string Language, string Text)
{
    public string Path { get; init; } = "";
}
