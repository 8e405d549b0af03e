using System.Runtime.InteropServices;

namespace EVRARO.Editing.Tests;

public class DecodeTests
{
    /// <summary>One I420 frame of a single colour, converted to BGRA.</summary>
    static (int R, int G, int B) Convert(byte y, byte u, byte v, bool bt601, bool full, int width = 2, int height = 2, bool simd = true)
    {
        var bytes = YuvConverter.FrameBytes(width, height);
        var yuv = new byte[bytes];
        Array.Fill(yuv, y, 0, width * height);
        // I420 puts the full Y plane first, then a U plane and a V plane of equal size.
        Array.Fill(yuv, u, width * height, (bytes - width * height) / 2);
        Array.Fill(yuv, v, width * height + (bytes - width * height) / 2, (bytes - width * height) / 2);
        var bgra = Bgra(yuv, width, height, new YuvColor(bt601, full), simd);
        // The bytes are in BGRA order, so index 2 is red.
        return (bgra[2], bgra[1], bgra[0]);
    }

    static byte[] Bgra(byte[] yuv, int width, int height, YuvColor color, bool simd)
    {
        var bgra = new byte[width * height * 4];
        // The buffers are pinned so the addresses handed to the converter stay valid until they
        // are freed.
        var source = GCHandle.Alloc(yuv, GCHandleType.Pinned);
        var target = GCHandle.Alloc(bgra, GCHandleType.Pinned);
        try { YuvConverter.ToBgra(source.AddrOfPinnedObject(), target.AddrOfPinnedObject(), width, height, color, simd); }
        finally { source.Free(); target.Free(); }
        return bgra;
    }

    [Fact]
    public void ToBgra_gives_known_colours_for_each_matrix_and_range()
    {
        // Limited range maps Y 16 to black and Y 235 to white; full range uses 0 and 255.
        Media.Near((0, 0, 0), Convert(16, 128, 128, false, false), 1);
        Media.Near((255, 255, 255), Convert(235, 128, 128, false, false), 1);
        Media.Near((0, 0, 0), Convert(0, 128, 128, false, true), 1);
        Media.Near((255, 255, 255), Convert(255, 128, 128, true, true), 1);
        Media.Near((255, 0, 0), Convert(63, 102, 240, false, false), 3);   // BT.709 limited red
        Media.Near((255, 0, 0), Convert(81, 90, 240, true, false), 3);     // BT.601 limited red
        Media.Near((0, 255, 0), Convert(182, 30, 12, false, true), 3);     // BT.709 full green
        Media.Near((0, 0, 255), Convert(29, 255, 107, true, true), 3);     // BT.601 full blue
        // "pc" selects full range.
        Assert.Equal(new YuvColor(true, true), YuvColor.Of(new SequenceSettings { ColorMatrix = "bt601", ColorRange = "pc" }));
    }

    [Fact]
    public void The_vector_and_scalar_paths_give_the_same_bytes()
    {
        var random = new Random(7);
        // A width of 101 leaves pixels past any whole vector, so the vector path has to handle the
        // remainder too.
        var (width, height) = (101, 7);
        var yuv = new byte[YuvConverter.FrameBytes(width, height)];
        random.NextBytes(yuv);
        foreach (var color in new[] { new YuvColor(false, false), new YuvColor(true, true) })
            Assert.Equal(Bgra(yuv, width, height, color, false), Bgra(yuv, width, height, color, true));
    }

    [Fact]
    public async Task Waveforms_of_a_tone_and_of_silence()
    {
        var folder = Make.Folder();
        var tone = await Media.Clip(folder, seconds: 2);
        var quiet = Path.Combine(folder, "quiet.wav");
        // One second of 48 kHz mono silence.
        await Media.Run("-f", "lavfi", "-i", "anullsrc=r=48000:cl=mono", "-t", "1", quiet);

        var loud = await AudioWaveform.LoadAsync(tone, CancellationToken.None);
        var silent = await AudioWaveform.LoadAsync(quiet, CancellationToken.None);

        Assert.InRange(loud!.Seconds, 1.98, 2.1);
        Assert.False(loud.Silent);
        Assert.InRange(loud.Peaks.Skip(5).Max(), 0.05f, 0.2f);
        Assert.True(silent!.Silent);
        // A missing file gives null rather than throwing.
        Assert.Null(await AudioWaveform.LoadAsync(Path.Combine(folder, "none.wav"), CancellationToken.None));
    }

    [Fact]
    public async Task SourceKeys_reads_the_keyframes_once_per_file()
    {
        var file = await Media.Clip(Make.Folder(), gop: 15);
        var source = ProjectFactory.SourceFrom(file, Media.ClipProbe());
        // Before the keyframes are read, the average is expected to be 2.
        Assert.Equal(2, SourceKeys.AverageGop(source));

        var keys = await SourceKeys.GetAsync(source);

        Assert.Equal([0m, 0.5m, 1m, 1.5m, 2m, 2.5m], keys.Select(k => Math.Round(k, 3)));
        // A GOP of 15 frames puts keyframes every 0.5 s.
        Assert.Equal(0.5, SourceKeys.AverageGop(source), 3);
        // The second request returns the cached list.
        Assert.Same(keys, SourceKeys.Known(source));
        // The cache is keyed on the file's size as well, so a changed size misses it.
        Assert.Null(SourceKeys.Known(source with { Size = source.Size + 1 }));
    }
}
