/*
 * Exercises the preview path in order. ChunkPlanner splits a project into video and audio chunks
 * whose keys follow their content, and AudioStore holds rendered sound per key under a size budget
 * and a rank order. PreviewSampleProvider reads the stored chunks back as one stream, and
 * AudioOutput drives it from a device. The sound tests render real chunks through the render
 * compiler and ffmpeg, so their expected arrays are the very samples the store holds.
 * SilentAudioDevice from the Stubs namespace plays the provider without a sound card, so the tests
 * can poll playback timing.
 */
using EVRARO.Editing.Stubs;

namespace EVRARO.Editing.Tests;

public class ChunkPlanTests
{
    /// <summary>V1 and A1 cut at frame 100.</summary>
    static readonly Project Cut = Make.Project().Apply(new SplitClips([Make.Project().Clip<VideoClip>(TrackKind.Video).Id], 100));
    /// <summary>
    /// The rear clip is the second piece on V1, starting at the cut at frame 100.
    /// </summary>
    static string Rear(Project p) => p.Clip<VideoClip>(TrackKind.Video, 1).Id;

    [Fact]
    public void Plan_cuts_at_clip_edges_and_every_chunk_length()
    {
        // The 300-frame cut at 320×180 gives video chunks that break at the cut and run at most
        // 120 frames: 0–100, 100–220 and 220–300. Audio chunks run 30 frames and also break at
        // 100.
        var plan = ChunkPlanner.Plan(Cut, 320, 180);

        Assert.Equal([(0L, 100), (100L, 120), (220L, 80)], plan.Video.Select(c => (c.Start, c.Length)));
        Assert.Equal([0L, 30, 60, 90, 100, 130, 160, 190, 220, 250, 280], plan.Audio.Select(c => c.Start));
        // At 1600 samples a frame, chunk 3 starts at 90 × 1600 = 144000 and, ending at the cut at
        // 100, holds 10 × 1600 = 16000 samples.
        Assert.Equal((90L, 144000L, 16000), (plan.Audio[3].Start, plan.Audio[3].SampleStart, plan.Audio[3].SampleCount));
        // Each chunk's sample range ends exactly where the next begins, with no hole and no
        // overlap.
        Assert.All(plan.Audio.Zip(plan.Audio.Skip(1)), p => Assert.Equal(p.First.SampleEnd, p.Second.SampleStart));
        Assert.Equal(3, plan.AudioIndexAtSample(plan.Audio[3].SampleStart + 5));
        Assert.True(plan.HasAudioIn(250, 260));
        // A range that starts at the plan's end finds no audio.
        Assert.False(plan.HasAudioIn(plan.Length, plan.Length + 100));
        Assert.All(plan.Video, c => Assert.False(c.IsEmpty));
        Assert.Equal(plan.Video.Length, plan.Video.Select(c => c.Key).Distinct().Count());
    }

    [Fact]
    public void Keys_follow_content_not_place()
    {
        var before = ChunkPlanner.Plan(Cut, 320, 180);

        // The same part of the rear clip, 60 frames later, has the same key; a gap has none.
        var moved = ChunkPlanner.Plan(Cut.Apply(new MoveClips([Rear(Cut)], 60)), 320, 180);
        // After the move the rear clip spans 160–360, so its old 100–220 chunk now starts at 160,
        // and 100–160 becomes an empty chunk.
        Assert.Equal(before.Video[1].Key, moved.Video.Single(c => c.Start == 160).Key);
        Assert.True(moved.Video.Single(c => c.Start == 100).IsEmpty);

        // A fade-out touches only the last chunk.
        var faded = ChunkPlanner.Plan(Cut.Apply(new SetFade(Rear(Cut), FadeEdge.Out, 20)), 320, 180);
        // A 20-frame fade-out at the end of the rear clip lies within 220–300, its last chunk.
        Assert.Equal(before.Video.Take(2).Select(c => c.Key), faded.Video.Take(2).Select(c => c.Key));
        Assert.NotEqual(before.Video[2].Key, faded.Video[2].Key);

        // A volume change touches the sound of the rear clip only, and a canvas size every picture.
        var louder = ChunkPlanner.Plan(Cut.Apply(new SetVolume(Cut.Clip<AudioClip>(TrackKind.Audio, 1).Id, 3)), 320, 180);
        Assert.Equal(before.Video.Select(c => c.Key), louder.Video.Select(c => c.Key));
        // Audio chunks 0–3 cover the front clip up to frame 100; chunk 4, 100–130, is the first
        // chunk of the rear clip.
        Assert.Equal(before.Audio.Take(4).Select(c => c.Key), louder.Audio.Take(4).Select(c => c.Key));
        Assert.NotEqual(before.Audio[4].Key, louder.Audio[4].Key);
        // The same project planned at 160×90 gives a different key for the first picture chunk.
        Assert.NotEqual(before.Video[0].Key, ChunkPlanner.Plan(Cut, 160, 90).Video[0].Key);
    }

    [Fact]
    public void A_key_cache_gives_the_same_plan_and_ExtendRun_stops_where_it_must()
    {
        var cache = new ChunkKeyCache();
        var plain = ChunkPlanner.Plan(Cut, 320, 180);

        // Planning through the cache, even twice over, must equal plain planning.
        Assert.Equal(plain.Video.Concat(plain.Audio), ChunkPlanner.Plan(Cut, 320, 180, cache: cache).Video.Concat(ChunkPlanner.Plan(Cut, 320, 180, cache: cache).Audio));
        var edited = Cut.Apply(new SetFade(Rear(Cut), FadeEdge.Out, 20));
        // After an edit, planning through the same cache still matches plain planning of the
        // edited project.
        Assert.Equal(ChunkPlanner.Plan(edited, 320, 180).Video.AsEnumerable(), ChunkPlanner.Plan(edited, 320, 180, cache: cache).Video);

        // From frame 0 towards 300, a last argument of 1 stops at the first chunk edge, 100, and 6
        // reaches 300 across all three chunks. A test that fails from frame 150 stops the run
        // there, and 50 in the fifth argument stops it at 50.
        Assert.Equal(100, ChunkPlanner.ExtendRun(plain, 0, 300, _ => true, 1000, 1));
        Assert.Equal(300, ChunkPlanner.ExtendRun(plain, 0, 300, _ => true, 1000, 6));
        Assert.Equal(150, ChunkPlanner.ExtendRun(plain, 0, 300, f => f < 150, 1000, 6));
        Assert.Equal(50, ChunkPlanner.ExtendRun(plain, 0, 300, _ => true, 50, 6));
        var gap = ChunkPlanner.Plan(Cut.Apply(new MoveClips([Rear(Cut)], 60)), 320, 180);
        // In the moved plan, 100–160 is an empty chunk, so the run ends at 100 although 400 was
        // asked for.
        Assert.Equal(100, ChunkPlanner.ExtendRun(gap, 0, 400, _ => true, 1000, 6));
    }
}

public class AudioStoreTests
{
    /// <summary>
    /// Keys are made from plain strings, so the store tests need no plan.
    /// </summary>
    static readonly ChunkKey A = ChunkKey.Of("a"), B = ChunkKey.Of("b"), C = ChunkKey.Of("c"), D = ChunkKey.Of("d");

    [Fact]
    public void Reserve_put_get_and_evict_by_rank_within_the_limit()
    {
        var store = new AudioStore(4000);
        // Rank 0 is the nearest chunk, and the second argument is the admit limit, so only ranks
        // below 3 get in.
        store.SetRanks(new Dictionary<ChunkKey, long> { [A] = 0, [B] = 1, [C] = 2, [D] = 3 }, 3);

        Assert.False(store.Reserve(D, 100));                 // ranked past the admit limit
        Assert.True(store.Reserve(A, 2000));
        store.Put(A, new float[500]);
        Assert.True(store.Reserve(B, 2000));
        // Used already counts B's reservation before B's data is put, filling the 4000 budget.
        Assert.Equal(4000, store.Used);
        store.Put(B, [.. Enumerable.Repeat(0.5f, 500)]);
        Assert.True(store.TryGet(B, out var b) && b[499] == 0.5f);
        Assert.False(store.Reserve(C, 100));                 // only nearer chunks are left to drop

        // The new ranks make C nearest and push A to 5 under a limit of 10, so C may now evict.
        store.SetRanks(new Dictionary<ChunkKey, long> { [C] = 0, [B] = 1, [A] = 5 }, 10);
        Assert.True(store.Reserve(C, 2000));                 // the furthest, A, makes room
        Assert.False(store.Has(A));
        Assert.True(store.Has(B));
        // Trim(1) reports one chunk removed, and B is the one gone.
        Assert.Equal(1, store.Trim(1));
        Assert.False(store.Has(B));
    }

    [Fact]
    public void A_failed_chunk_waits_out_its_delay_then_waits_for_a_rearm()
    {
        // With a one-minute delay, a fresh failure stays blocked.
        var store = new AudioStore(1000) { RetryDelayMs = 60_000 };

        store.MarkFailed(A);
        Assert.True(store.IsFailed(A));
        // NextRetryIn gives the time left until A comes due, between 59 and 60 seconds here.
        Assert.InRange(store.NextRetryIn()!.Value, 59_000, 60_000);

        // With the delay at zero, the first failure is due at once.
        store.RetryDelayMs = 0;
        Assert.False(store.IsFailed(A));                     // a first failure comes due by itself
        store.MarkFailed(A);
        Assert.True(store.IsFailed(A));                      // a second one waits for a rearm
        store.RetryFailed();
        Assert.False(store.IsFailed(A));
        store.Put(A, [0]);
        store.MarkFailed(B);
        // ClearFailed drops B's failure outright, without waiting for a rearm.
        store.ClearFailed();
        Assert.False(store.IsFailed(B));
    }
}

public class SoundTests
{
    /// <summary>The tone on A1 with its middle second taken out, planned, and each chunk's sound rendered by ffmpeg.</summary>
    static async Task<(ChunkPlan Plan, AudioStore Store, Dictionary<ChunkKey, float[]> Chunks)> Filled()
    {
        var project = ProjectFactory.FromVideo(await Media.Clip(Make.Folder()), Media.ClipProbe(), null, null);
        var audio = project.Clip<AudioClip>(TrackKind.Audio).Id;
        // A1 is cut at 30 and 60 and the piece between is deleted below, which leaves silence from
        // 30 to 60, the middle second of three.
        project = project.Apply(new SplitClips([audio], 30, false));
        project = project.Apply(new SplitClips([project.Clip<AudioClip>(TrackKind.Audio, 1).Id], 60, false));
        project = project.Apply(new DeleteClips([project.Clip<AudioClip>(TrackKind.Audio, 1).Id], false, false));
        var plan = ChunkPlanner.Plan(project, 160, 120);
        var store = new AudioStore(1 << 24);
        var chunks = new Dictionary<ChunkKey, float[]>();
        // Empty chunks have nothing to render; readers supply silence for them.
        foreach (var chunk in plan.Audio.Where(c => !c.IsEmpty))
        {
            var job = RenderCompiler.Instance.Compile(new RenderRequest(project, chunk.Start, chunk.End, RenderPurpose.Preview, 160, 120, Video: false));
            var raw = Path.Combine(Make.Folder(), "chunk.f32");
            // The audio-only job's arguments go to ffmpeg with raw 32-bit float output, so the
            // file is bare interleaved samples.
            await Media.Run([.. job.GraphArguments(), "-f", "f32le", "-c:a", "pcm_f32le", raw]);
            var bytes = File.ReadAllBytes(raw);
            // Four bytes make one float.
            var samples = new float[bytes.Length / 4];
            Buffer.BlockCopy(bytes, 0, samples, 0, bytes.Length);
            // There are two channels, so the file holds twice the chunk's sample count in floats.
            Assert.Equal(chunk.SampleCount * 2, samples.Length);
            chunks[chunk.Key] = samples;
            store.Put(chunk.Key, samples);
        }
        return (plan, store, chunks);
    }

    [Fact]
    public async Task The_provider_plays_the_stored_chunks_in_order_with_silence_in_gaps_and_loops()
    {
        var (plan, store, chunks) = await Filled();
        var provider = new PreviewSampleProvider(48000, 2, store, () => plan);
        // The expected stream is every stored chunk in plan order, with zeros for the empty ones.
        var whole = plan.Audio.SelectMany(c => c.IsEmpty ? new float[c.SampleCount * 2] : chunks[c.Key]).ToArray();
        // That is 144000 stereo frames, three seconds at 48000, or 288000 floats.
        Assert.Equal(144000 * 2, whole.Length);
        // Floats 0–96000 are the first second, which carries the tone; the next 96000 are the
        // deleted second.
        Assert.True(whole.Take(96000).Max(Math.Abs) > 0.05f);
        Assert.All(whole.Skip(96000).Take(96000), s => Assert.Equal(0f, s));

        // Start takes the first sample, then the range and the loop flag, as the loop case below
        // bears out. Here it plays 0 to 144000 once.
        provider.Start(0, 0, 144000, false);
        var read = new float[whole.Length];
        // Each read of 2000 floats is 1000 stereo frames, and the reads must join seamlessly
        // across chunk borders.
        for (var at = 0; at < read.Length; at += 2000) provider.Read(read, at, Math.Min(2000, read.Length - at));
        Assert.Equal(whole, read);
        Assert.False(provider.Ended);
        // Ended is set only by a read past the range end, not by reading the last sample.
        provider.Read(new float[2], 0, 2);
        Assert.True(provider.Ended);
        // TimelineAt takes frames played since Start, so from 0, 100000 frames played is sample
        // 100000.
        Assert.Equal(100000L, provider.TimelineAt(100000, out var waiting));
        Assert.False(waiting);

        // Looping inside [1000, 3000): the range end wraps to its start.
        provider.Start(2500, 1000, 3000, true);
        var looped = new float[2000 * 2];
        provider.Read(looped, 0, looped.Length);
        // Starting at 2500, it plays 500 frames to 3000 (floats 5000–6000), wraps, and then plays
        // 1500 frames from 1000 (floats 2000–5000), 2000 frames in all.
        Assert.Equal(whole.Skip(5000).Take(1000).Concat(whole.Skip(2000).Take(3000)), looped);
        // 500 frames after 2500 reaches 3000, which wraps to 1000.
        Assert.Equal(1000L, provider.TimelineAt(500, out _));
    }

    [Fact]
    public async Task The_provider_starves_on_a_missing_chunk_and_holds_its_place()
    {
        var (plan, _, chunks) = await Filled();
        var store = new AudioStore(1 << 24);
        // Only the first chunk is put, so chunk 2 will be missing.
        store.Put(plan.Audio[0].Key, chunks[plan.Audio[0].Key]);
        var provider = new PreviewSampleProvider(48000, 2, store, () => plan);

        provider.Start(0, 0, 144000, false);
        // The second chunk is a gap and sounds as silence; the third is missing.
        var buffer = new float[(plan.Audio[0].SampleCount + plan.Audio[1].SampleCount + 100) * 2];
        provider.Read(buffer, 0, buffer.Length);

        Assert.True(provider.Starving);
        // Position holds at the missing chunk's start instead of running on.
        Assert.Equal(plan.Audio[2].SampleStart, provider.Position);
        // Asking for the last frame read still answers the held place, with waiting set.
        Assert.Equal(plan.Audio[2].SampleStart, provider.TimelineAt(buffer.Length / 2 - 1, out var waiting));
        Assert.True(waiting);
        // Past chunk 0 the buffer is all zeros: first the gap, then the 100 starved frames.
        Assert.All(buffer.Skip(plan.Audio[0].SampleCount * 2), s => Assert.Equal(0f, s));

        // Stored data shorter than its piece plays out, then sounds as silence to the piece's end.
        var shortStore = new AudioStore(1 << 24);
        // These 2000 floats are the first 1000 stereo frames of chunk 0.
        shortStore.Put(plan.Audio[0].Key, chunks[plan.Audio[0].Key][..2000]);
        var shortProvider = new PreviewSampleProvider(48000, 2, shortStore, () => plan);
        shortProvider.Start(0, 0, 144000, false);
        var head = new float[6000];
        for (var at = 0; at < head.Length; at += 2000) shortProvider.Read(head, at, 2000);
        // Three reads of 2000 floats give the stored 2000 and then 4000 of silence, because the
        // piece goes on.
        Assert.Equal(chunks[plan.Audio[0].Key][..2000].Concat(new float[4000]), head);
    }

    [Fact]
    public async Task AudioOutput_follows_the_device_and_holds_stops_and_disposes()
    {
        var (plan, store, _) = await Filled();
        var provider = new PreviewSampleProvider(48000, 2, store, () => plan);
        var device = new SilentAudioDevice(provider);
        using var output = AudioOutput.ForDevice(provider, device);
        // TimelineSample stays null until Start.
        Assert.Null(output.TimelineSample);

        output.Start(24000, 0, 144000, false);
        // The first wait wants a value past the start of 24000. The second wants one at least 4800
        // frames further on, a tenth of a second at 48000.
        var first = await Until(() => output.TimelineSample is > 24000 ? output.TimelineSample : null);
        var later = await Until(() => output.TimelineSample is { } s && s > first + 4800 ? s : null);
        Assert.InRange(later, first + 4800, 144000);
        Assert.False(output.Failed);

        // Hold pauses playback: the timeline value turns null, and the device stops, as Played
        // turns null.
        output.Hold(true);
        Assert.Null(output.TimelineSample);
        await Until(() => device.Played is null ? 0 : null);
        output.Hold(false);
        // After the release, the timeline resumes no earlier than where it was.
        Assert.True(await Until(() => output.TimelineSample) >= later);
        output.Stop();
        Assert.Null(output.TimelineSample);
        // Holding and releasing while stopped starts nothing.
        output.Hold(true);
        output.Hold(false);
        await Task.Delay(200);
        Assert.Null(device.Played);
        output.Dispose();
        Assert.Null(device.Played);
    }

    [Fact]
    public void Opening_the_system_sound_card_reports_why_it_could_not()
    {
        var provider = new PreviewSampleProvider(48000, 2, new AudioStore(0), () => null!);
        // TryCreate is checked only off Windows; the provider above is built either way.
        if (OperatingSystem.IsWindows()) return;

        Assert.Null(AudioOutput.TryCreate(provider, null, 100, TimeSpan.Zero, out var error));
        Assert.False(string.IsNullOrEmpty(error));
    }

    static async Task<long> Until(Func<long?> value)
    {
        // It tries up to 400 times, 10 ms apart, for about four seconds, before a TimeoutException
        // fails the test.
        for (var tries = 0; tries < 400; tries++)
        {
            // A non-null value ends the wait and comes back as a plain long.
            if (value() is { } found) return found;
            await Task.Delay(10);
        }
        throw new TimeoutException();
    }
}
