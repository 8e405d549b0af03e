using System.Diagnostics;

namespace EVRARO;

/// <summary>
/// 파형 한 벌 — 화면에는 원본의 수천 분의 일만 찍으니 길이와 최대 진폭만 가져간다.
/// 무음 영역은 표가 평평하게 눞는다.
/// </summary>
/// <remarks><paramref name="Peaks"/>의 배열은 바꾸지 않는다. 바꾸면 돌아가던 그리기가 중간에 망가진다.</remarks>
public sealed record Waveform(float[] Peaks, double Bucket)
{
    /// <summary>파형 전체의 길이(초).</summary>
    public double Seconds => Peaks.Length * Bucket;

    /// <summary>한 칸도 소리가 나지 않는 파형 — 곡마다 그림을 그릴지 정하는 구분선. 진폭이 0.0008 이하면 무음이다.</summary>
    public bool Silent => Array.TrueForAll(Peaks, p => p <= 0.0008f);
}

/// <summary>
/// 곡 파일에서 <see cref="Waveform"/>을 뽑는다. 손대지 않고 <c>ffmpeg</c>으로 8 kHz 단일 채널을 파이프에 흘려 그 자리에서 줄여 나간다.
/// 프로세스는 한 번에 하나만 띄운다 — 그림은 그때그때 나타나는 보조 기능이라 코어 수만큼 밀어 넣을 이유가 없다.
/// </summary>
public static class AudioWaveform
{
    /// <summary>소리판보다 훨씬 거칠게 읽는다 — 막대 하나에 20 ms면 넉넉하고, 원본을 읽는 비용도 그만큼 줄어든다.</summary>
    private const int Rate = 8000;

    /// <summary>화면에 찍히는 한 막대의 길이(초).</summary>
    public const double Bucket = 0.02;

    /// <summary>한 막대에 든 샘플 수.</summary>
    private const int PerBucket = (int)(Rate * Bucket);

    /// <summary>
    /// Only one permit, so at most one ffmpeg decode runs at a time; every path that passes the
    /// wait releases it once in finally.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1);

    /// <summary>
    /// <paramref name="path"/>를 파형으로 만든다. <c>ffmpeg</c> 실행이 안 되거나 해석할 수 없으면 <c>null</c>.
    /// 취소되면 <see cref="OperationCanceledException"/>이 난다 — 호출한 쪽이 구분해서 처리한다.
    /// </summary>
    public static async Task<Waveform?> LoadAsync(string path, CancellationToken token)
    {
        // Waiting before the try means a cancelled wait never reaches the finally, so no permit is
        // released that was never taken.
        await Gate.WaitAsync(token);
        Process? process = null;
        try
        {
            process = MediaTools.Start("ffmpeg", ["-v", "error", "-i", path, "-vn", "-ac", "1", "-ar", $"{Rate}", "-f", "s16le", "-"], ToolPriority.Background);
            // Captured copy for the cancel callback, which may run on another thread after process
            // is cleared.
            var running = process;
            using var stop = token.Register(() =>
            {
                try
                {
                    // Killing on cancel ends the pipe read at once instead of waiting for the next
                    // chunk of output.
                    if (!running.HasExited) { running.Kill(); running.WaitForExit(500); }
                }
                catch (Exception x) when (x is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { }
            });
            // 오류 출력도 읽어 비워야 파이프가 차서 멈추지 않는다.
            var complaints = process.StandardError.ReadToEndAsync(token);
            var peaks = new List<float>(4096);
            var buffer = new byte[10240];
            var leftover = 0;                                 // 샘플 하나가 두 바이트라 입력 사이에서 갈릴 수 있다.
            short highest = 0;
            var counted = 0;

            var stream = process.StandardOutput.BaseStream;
            while (true)
            {
                // New bytes land after the carried-over odd byte, so a sample split across reads
                // is rebuilt whole.
                var got = await stream.ReadAsync(buffer.AsMemory(leftover, buffer.Length - leftover), token);
                if (got <= 0) break;
                var have = leftover + got;
                var samples = have / 2;

                for (var i = 0; i < samples; i++)
                {
                    // s16le is little-endian: low byte first, high byte shifted up by eight.
                    var value = (short)(buffer[i * 2] | buffer[i * 2 + 1] << 8);
                    // -32768은 Math.Abs로 바꿀 수 없으니 32767로 맞춘다.
                    var loud = value == short.MinValue ? short.MaxValue : Math.Abs(value);
                    if (loud > highest) highest = loud;
                    if (++counted >= PerBucket)
                    {
                        // Peaks are normalised to 0..1; a full-scale sample gives 32767 / 32767 =
                        // 1.0.
                        peaks.Add(highest / (float)short.MaxValue);
                        highest = 0;
                        counted = 0;
                    }
                }

                // 완전하지 않은 샘플의 한 바이트만 자리를 앞으로 옮겨 다음 읽기가 잇게 한다.
                leftover = have - samples * 2;
                // At most one byte is ever left over, since samples are two bytes; it is always
                // the last byte read.
                if (leftover > 0) buffer[0] = buffer[have - 1];
            }
            // A final partial bucket still gets a bar, so the length rounds up to the next 20 ms.
            if (counted > 0) peaks.Add(highest / (float)short.MaxValue);

            // Waiting for exit before returning keeps the process from being killed in finally
            // while it is still flushing.
            await process.WaitForExitAsync(token);
            await complaints;
            // 한 칸도 없으면 길이가 0초인 파일이다 — 그리면 0으로 나눠 곡길이가 NaN이 된다.
            return peaks.Count == 0 ? null : new Waveform([.. peaks], Bucket);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so cancellation is not mistaken for an undecodable file by the general
            // catch below.
            throw;
        }
        catch (Exception)
        {
            // 디코딩에 실패한 파일은 파형 없이 넘어간다.
            return null;
        }
        finally
        {
            if (process is not null)
            {
                // Kill can throw if the process exits between the check and the call; that is
                // ignored so the permit is still released.
                try { if (!process.HasExited) process.Kill(); }
                catch (Exception) { }
                process.Dispose();
            }
            Gate.Release();
        }
    }
}
