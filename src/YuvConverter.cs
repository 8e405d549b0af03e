using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace EVRARO.Editing;

/// <summary>
/// The colour a YUV payload uses in a given sequence: its matrix and its
/// range, taken from the sequence settings.
/// </summary>
/// <param name="Bt601">BT.601 matrix instead of BT.709.</param>
/// <param name="FullRange">Full range (PC levels). False = limited / video
/// level luma 16-235 chroma 16-240.</param>
public readonly record struct YuvColor(bool Bt601, bool FullRange)
{
    /// <summary>
    /// Only the matrix name "bt601" selects BT.601; any other value gives BT.709.
    /// </summary>
    public static YuvColor Of(SequenceSettings sequence) =>
        new(Conform.SequenceMatrix(sequence) == "bt601", Conform.FullRangeSequence(sequence));

    public byte BlackLuma => FullRange ? (byte)0 : (byte)16;
}

/// <summary>
/// I420 to BGRA. Layout is contiguous I420: the luma plane, then the U and
/// V planes at half width and half height, rounded up. Odd edges reuse the
/// last chroma sample. The AVX2 path runs when Avx2.IsSupported and simd is
/// true; simd:false forces the scalar path.
/// </summary>
public static class YuvConverter
{
    /// <summary>Bytes of one I420 frame: the luma plane plus two chroma
    /// planes of half width and half height, rounded up.</summary>
    public static int FrameBytes(int width, int height) =>
        width * height + 2 * ((width + 1) / 2) * ((height + 1) / 2);

    /// <summary>Whether the AVX2 path is available.</summary>
    public static bool Accelerated => Avx2.IsSupported;

    /// <summary>
    /// The fixed-point coefficients of one colour at Q13 (8192): black level,
    /// luma gain and the four chroma terms, scaled for the range.
    /// </summary>
    private readonly record struct Coefficients(
        short Black, short Y, short Rv, short Gu, short Gv, short Bu)
    {
        public static Coefficients Of(YuvColor color)
        {
            short Q(double v) => (short)Math.Round(v * 8192.0);
            double kr = color.Bt601 ? 0.299 : 0.2126, kb = color.Bt601 ? 0.114 : 0.0722, kg = 1 - kr - kb;
            double y = color.FullRange ? 1.0 : 1.1643835616438356;
            double c = color.FullRange ? 1.0 : 1.1383928571428572;
            // Every term must fit in a short for the 16-bit vector path. The largest is Bu for
            // BT.601 limited, about 2.017 * 8192 = 16525.
            return new(color.BlackLuma, Q(y), Q(c * 2 * (1 - kr)), Q(c * 2 * (1 - kb) * kb / kg),
                Q(c * 2 * (1 - kr) * kr / kg), Q(c * 2 * (1 - kb)));
        }
    }

    /// <summary>
    /// Built once for the four matrix and range combinations, so conversion never recomputes
    /// coefficients.
    /// </summary>
    private static readonly Coefficients[] Table =
    {
        Coefficients.Of(new(false, false)), Coefficients.Of(new(false, true)),
        Coefficients.Of(new(true, false)), Coefficients.Of(new(true, true)),
    };

    /// <summary>
    /// The index must follow the Table order: BT.601 adds 2 and full range adds 1.
    /// </summary>
    private static Coefficients For(YuvColor color) => Table[(color.Bt601 ? 2 : 0) + (color.FullRange ? 1 : 0)];

    public static unsafe void ToBgra(IntPtr yuv, IntPtr bgra, int width, int height, YuvColor color, bool simd = true)
    {
        // Empty or negative sizes write nothing.
        if (width <= 0 || height <= 0) return;
        var k = For(color);
        int cw = (width + 1) / 2;
        var src = (byte*)yuv;
        // Both chroma planes use the rounded-up half width and half height, the same layout
        // FrameBytes counts.
        byte* u = src + width * height, v = u + cw * ((height + 1) / 2);
        var dst = (byte*)bgra;
        // The vector path covers only whole 32-pixel blocks. The scalar loop below starts at wide
        // and finishes the rest of each row.
        int wide = simd && Avx2.IsSupported ? width / 32 * 32 : 0;
        for (int start = 0; start < height; start += 2)
        {
            // With an odd height, the last pass has a single row.
            int rows = Math.Min(2, height - start);
            // Each chroma row serves two luma rows, hence start / 2.
            byte* cu = u + (start / 2) * cw, cv = v + (start / 2) * cw;
            if (wide > 0) Rows(src + start * width, width, rows, cu, cv, dst + start * width * 4, wide, k);
            for (int r = 0; r < rows; r++)
            {
                byte* luma = src + (start + r) * width;
                var output = (uint*)(dst + (start + r) * width * 4);
                // x >> 1 repeats each chroma sample for two pixels. On an odd width, the last
                // pixel uses the final sample.
                for (int x = wide; x < width; x++) output[x] = Pixel(luma[x], cu[x >> 1], cv[x >> 1], k);
            }
        }
    }

    /// <summary>
    /// One scalar pixel, the same arithmetic as the vector path.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static uint Pixel(byte y, byte u, byte v, in Coefficients k)
    {
        // Matches Avx2.MultiplyHighRoundScale, (a*b + 2^14) >> 15, so the scalar and vector paths
        // give identical bytes. A Q13 coefficient times a value shifted left by 7 comes out at 32
        // times the real result.
        int Mul(int a, int b) => (a * b + (1 << 14)) >> 15;
        // Full-range luma 255: Mul(255<<7, 8192) = 8160, and (8160+16)>>5 = 255. Limited luma 235:
        // Mul(219<<7, 9539) = 8160, so it also reaches 255.
        int gain = Mul((y - k.Black) << 7, k.Y), u2 = (u - 128) << 7, v2 = (v - 128) << 7;
        // Adding 16 before the shift right by 5 rounds to the nearest value. The clamp absorbs
        // overshoot from out-of-gamut chroma.
        int r = Clamp((gain + Mul(v2, k.Rv) + 16) >> 5);
        int g = Clamp((gain - Mul(u2, k.Gu) - Mul(v2, k.Gv) + 16) >> 5);
        int b = Clamp((gain + Mul(u2, k.Bu) + 16) >> 5);
        return (uint)unchecked((int)0xFF000000 | (r << 16) | (g << 8) | b);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int Clamp(int value) => value < 0 ? 0 : value > 255 ? 255 : value;

    /// <summary>Up to two rows sharing one chroma row, 32 pixels per step,
    /// over the first <paramref name="wide"/> pixels of each row.</summary>
    private static unsafe void Rows(byte* luma, int width, int rows, byte* cu, byte* cv,
        byte* output, int wide, in Coefficients k)
    {
        var black = Vector256.Create(k.Black);
        var v128 = Vector256.Create((short)128);
        var vy = Vector256.Create(k.Y);
        var vrv = Vector256.Create(k.Rv);
        var vgu = Vector256.Create(k.Gu);
        var vgv = Vector256.Create(k.Gv);
        var vbu = Vector256.Create(k.Bu);
        var round = Vector256.Create((short)16);
        var max = Vector256.Create((short)255);
        var alpha = Vector256.Create(unchecked((short)0xFF00));
        for (int x = 0; x < wide; x += 32)
        {
            // Sixteen chroma bytes cover the 32 pixels of the block. Since wide is at most width,
            // x/2 + 16 never passes cw.
            var cuw = Avx2.ShiftLeftLogical(Avx2.Subtract(Avx2.ConvertToVector256Int16(cu + x / 2), v128), 7);
            var cvw = Avx2.ShiftLeftLogical(Avx2.Subtract(Avx2.ConvertToVector256Int16(cv + x / 2), v128), 7);
            var r = Avx2.MultiplyHighRoundScale(cvw, vrv);
            // This is the sum of both green terms. Store subtracts it from luma, as the scalar
            // path does.
            var g = Avx2.Add(Avx2.MultiplyHighRoundScale(cuw, vgu), Avx2.MultiplyHighRoundScale(cvw, vgv));
            var b = Avx2.MultiplyHighRoundScale(cuw, vbu);
            // Chroma is shared by both rows, so it is spread once and reused.
            Spread(r, out var r0, out var r1);
            Spread(g, out var g0, out var g1);
            Spread(b, out var b0, out var b1);
            for (int row = 0; row < rows; row++)
            {
                byte* lumaAt = luma + row * width + x;
                byte* outputAt = output + (row * width + x) * 4;
                // The first 16 luma bytes pair with r0/g0/b0 and the next 16 with r1/g1/b1,
                // following Spread's order.
                var y0 = Avx2.MultiplyHighRoundScale(
                    Avx2.ShiftLeftLogical(Avx2.Subtract(Avx2.ConvertToVector256Int16(lumaAt), black), 7), vy);
                var y1 = Avx2.MultiplyHighRoundScale(
                    Avx2.ShiftLeftLogical(Avx2.Subtract(Avx2.ConvertToVector256Int16(lumaAt + 16), black), 7), vy);
                Store(outputAt, y0, r0, g0, b0, round, max, alpha);
                // Sixteen pixels of 4 bytes each take 64 bytes.
                Store(outputAt + 64, y1, r1, g1, b1, round, max, alpha);
            }
        }
    }

    /// <summary>Duplicate each of 16 chroma values for two adjacent pixels,
    /// giving 32 values in order across two vectors. UnpackLow/High are
    /// per-128-bit-lane, Permute2x128 puts the lanes back in order.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void Spread(Vector256<short> c, out Vector256<short> first, out Vector256<short> second)
    {
        var low = Avx2.UnpackLow(c, c);
        var high = Avx2.UnpackHigh(c, c);
        first = Avx2.Permute2x128(low, high, 0x20);
        second = Avx2.Permute2x128(low, high, 0x31);
    }

    /// <summary>Clamp (y + chroma + 16) >> 5 per channel to 0..255 and store
    /// 16 BGRA pixels with opaque alpha.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe void Store(byte* target, Vector256<short> y,
        Vector256<short> rc, Vector256<short> gc, Vector256<short> bc,
        Vector256<short> round, Vector256<short> max, Vector256<short> alpha)
    {
        var zero = Vector256<short>.Zero;
        var r = Avx2.Max(Avx2.Min(Avx2.ShiftRightArithmetic(Avx2.Add(Avx2.Add(y, rc), round), 5), max), zero);
        var g = Avx2.Max(Avx2.Min(Avx2.ShiftRightArithmetic(Avx2.Add(Avx2.Subtract(y, gc), round), 5), max), zero);
        var b = Avx2.Max(Avx2.Min(Avx2.ShiftRightArithmetic(Avx2.Add(Avx2.Add(y, bc), round), 5), max), zero);
        // Bytes B G R A, little-endian 0xAARRGGBB.
        var low = Avx2.UnpackLow(Avx2.Or(b, Avx2.ShiftLeftLogical(g, 8)), Avx2.Or(r, alpha));
        var high = Avx2.UnpackHigh(Avx2.Or(b, Avx2.ShiftLeftLogical(g, 8)), Avx2.Or(r, alpha));
        // Unpack works within each 128-bit lane, so the permutes restore pixel order before
        // storing.
        Avx.Store((short*)target, Avx2.Permute2x128(low, high, 0x20));
        Avx.Store((short*)(target + 32), Avx2.Permute2x128(low, high, 0x31));
    }
}
