/*
 * Holds on-screen timecode settings as an immutable record. Clean returns a copy with each field
 * forced into range or back to its default. FpsFor picks the rate the code counts frames in, and
 * the label properties build the one-line Summary.
 */
namespace EVRARO;

using System;

/// <summary>화면에 찍히는 타임코드 설정.</summary>
public sealed record TimecodeOptions(bool Enabled = false,
    TimecodeFont Font = TimecodeFont.Analog, string FontFamily = "Consolas",
    /// <summary>화면 폭 1920px 기준. 실제 크기는 화면 폭에 맞게 늘·줄어듭니다.</summary>
    double Size = 34,
    TimecodePlace Place = TimecodePlace.Top,
    TimecodeRate Rate = TimecodeRate.Clip, double CustomFps = TimecodeOptions.DefaultCustomFps,
    string Color = TimecodeOptions.DefaultColor, double Opacity = 100,
    bool ShowFrame = true, bool ShowTime = true) {
    public const double MinSize = 14, MaxSize = 96;
    /// <summary>글자 크기가 맞춰지는 기준 폭.</summary>
    public const double ReferenceWidth = 1920;
    public const double MinFps = 1, MaxFps = 480, DefaultCustomFps = 30;
    public const string DefaultColor = "#FFFFFF";

    /// <summary>작성자가 고른 '내가 눈으로 볼 프레임 수'가 코드에 들어갑니다. 어떤 비율로 재든 맞춰 보입니다.</summary>
    public double FpsFor(double clipFps) => Rate switch {
        TimecodeRate.Fps24 => 24,
        TimecodeRate.Fps30 => 30,
        TimecodeRate.Fps60 => 60,
        TimecodeRate.Custom => CleanFps(CustomFps),
        _ => clipFps is >= 1 and <= MaxFps ? clipFps : 60,
    };

    /// <summary>소수 셋째 자리까지 반올림해 허용 범위 안으로 맞춥니다. 유한하지 않은 값은 기본값이 됩니다.</summary>
    public static double CleanFps(double value)
        => double.IsFinite(value) ? Math.Clamp(Math.Round(value, 3), MinFps, MaxFps) : DefaultCustomFps;

    /// <summary>
    /// A non-finite Size becomes 34, and a non-finite CustomFps becomes 30. A blank FontFamily or
    /// one longer than 64 characters becomes Consolas. Undefined enum values revert to Analog, Top
    /// and Clip.
    /// </summary>
    public TimecodeOptions Clean() => this with {
        Size = double.IsFinite(Size) ? Math.Clamp(Size, MinSize, MaxSize) : 34,
        FontFamily = string.IsNullOrWhiteSpace(FontFamily) || FontFamily.Length > 64
            ? "Consolas" : FontFamily,
        Font = Enum.IsDefined(Font) ? Font : TimecodeFont.Analog,
        Place = Enum.IsDefined(Place) ? Place : TimecodePlace.Top,
        Rate = Enum.IsDefined(Rate) ? Rate : TimecodeRate.Clip,
        CustomFps = CleanFps(CustomFps),
        Color = CaptionStyle.CleanColor(Color, DefaultColor),
        Opacity = OpacityField.Clean(Opacity),
    };

    public string FontLabel => Font switch {
        TimecodeFont.Analog => "아날로그",
        TimecodeFont.Default => "기본 글꼴",
        _ => FontFamily,
    };
    /// <summary>
    /// Any value other than Top is labelled as the bottom, including an undefined one.
    /// </summary>
    public string PlaceLabel => Place != TimecodePlace.Top ? "아래쪽" : "위쪽";
    /// <summary>
    /// Custom prints the stored CustomFps uncleaned, with up to three decimals, so 29.97 shows as
    /// 29.97fps.
    /// </summary>
    public string RateLabel => Rate switch {
        TimecodeRate.Fps24 => "24fps",
        TimecodeRate.Fps30 => "30fps",
        TimecodeRate.Fps60 => "60fps",
        TimecodeRate.Custom => $"{CustomFps:0.###}fps",
        _ => "영상 fps",
    };

    public bool ShowsAny => ShowFrame || ShowTime;
    /// <summary>
    /// The prefix is empty when both frame and time show, and otherwise names the only one shown or
    /// none. Opacity is appended only when Alpha is below 0.999, so 100% stays hidden.
    /// </summary>
    public string Summary =>
        $"{(ShowFrame ? ShowTime ? "" : "프레임 번호만  ·  " : ShowTime ? "타임코드만  ·  " : "표시 없음  ·  ")}{FontLabel}  ·  {Size:0}px  ·  {PlaceLabel}  ·  {RateLabel}"
        + (Alpha < 0.999 ? $"  ·  {Opacity:0}%" : "");

    /// <summary>
    /// Divides the cleaned percentage by 100, so 100 gives 1.0.
    /// </summary>
    public double Alpha => OpacityField.Clean(Opacity) / 100.0;
}

public enum TimecodeFont { Analog, Default, Custom }

public enum TimecodePlace { Top, Bottom }

public enum TimecodeRate { Clip, Fps24, Fps30, Fps60, Custom }
