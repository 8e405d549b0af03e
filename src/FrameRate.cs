using System.Globalization;
using System.Text.Json.Serialization;

namespace EVRARO.Editing;

/// <summary>A frame rate as a fraction, so 29.97 stays exactly 30000/1001.</summary>
public sealed record FrameRate
{
    public static FrameRate Default { get; } = new(30, 1);

    /// <summary>A rate that is not positive becomes <see cref="Default"/>'s; the fraction is kept in lowest terms.</summary>
    [JsonConstructor]
    public FrameRate(int num, int den)
    {
        if (num <= 0 || den <= 0) (num, den) = (30, 1);
        var gcd = Gcd(num, den);
        Num = num / gcd;
        Den = den / gcd;
    }

    public int Num { get; }
    public int Den { get; }

    [JsonIgnore]
    public double Value => (double)Num / Den;

    public double ToSeconds(long frames) => frames * (double)Den / Num;

    /// <summary>Whole frames in <paramref name="seconds"/>; a hair of tolerance keeps 2.0 s at 30 from reading as 59.</summary>
    public long FloorFrames(double seconds) => (long)Math.Floor(seconds * Num / Den + 1e-6);

    public long RoundFrames(double seconds) => (long)Math.Round(seconds * Num / Den);

    /// <summary>The first audio sample of <paramref name="frame"/>, exact in integers.</summary>
    public long SampleAt(long frame, int sampleRate) => (long)((Int128)frame * sampleRate * Den / Num);

    /// <summary>Seconds as an ffmpeg option value: invariant, never an exponent.</summary>
    public string SecondsText(long frames) => ((decimal)frames * Den / Num).ToString("0.#########", CultureInfo.InvariantCulture);

    /// <summary>"30" or "30000/1001", as ffmpeg takes a rate.</summary>
    public override string ToString()
        => Den == 1 ? Num.ToString(CultureInfo.InvariantCulture) : FormattableString.Invariant($"{Num}/{Den}");

    private static int Gcd(int a, int b)
    {
        while (b != 0) (a, b) = (b, a % b);
        return a;
    }
}
