using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace EVRARO;

/// <summary>
/// 영상 위에 얹을 자막 하나.
/// </summary>
public sealed class Caption
{
    /// <summary>새로 놓을 때의 글자.</summary>
    public const string DefaultText = "새 자막";

    /// <summary>이보다 짧은 자막은 만들 수 없다(초).</summary>
    public const double MinLength = 0.1;

    /// <summary>글자 크기의 범위.</summary>
    public const double MinSize = 8;
    public const double MaxSize = 400;

    /// <summary>테두리 두께의 상한(글자 크기 대비).</summary>
    public const double MaxOutline = 0.2;

    public double Start { get; set; }
    public double End { get; set; }

    public double X { get; set; }
    public double Y { get; set; }

    public string Text { get; set; } = DefaultText;
    public double Size { get; set; } = 48;

    public string Color { get; set; } = CaptionStyle.DefaultColor;

    /// <summary>테두리 — 획의 색과 두께(글자 크기 대비).</summary>
    public string Outline { get; set; } = CaptionStyle.DefaultOutline;
    public double OutlineWidth { get; set; } = CaptionStyle.DefaultOutlineWidth;

    /// <summary>글자와 테두리의 투명도(0~100) — 100이 뚜렷하다.</summary>
    public double Opacity { get; set; } = 100;

    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Shadow { get; set; }

    /// <summary>수평 정렬.</summary>
    public CaptionAlign Align { get; set; } = CaptionAlign.Center;

    public Caption Copy() => new()
    {
        Text = Text, Start = Start, End = End, X = X, Y = Y, Size = Size,
        Bold = Bold, Italic = Italic, Shadow = Shadow, Color = Color, Outline = Outline, OutlineWidth = OutlineWidth, Opacity = Opacity, Align = Align,
    };

    /// <summary>바깥에서 들어온 값을 앱이 받아들이는 범위로 고친다. 시간·자리·크기가 NaN이나 무한대면 고칠 수 없으니 false다.</summary>
    public bool Clean(double duration, int width, int height)
    {
        // JSON can set Text to null even though it has a default.
        Text ??= DefaultText;
        if (Text.Length > 500) Text = Text[..500];
        // Clamp cannot make NaN or infinity sensible, so such a caption is rejected rather than
        // repaired.
        if (!double.IsFinite(Start) || !double.IsFinite(End) || !double.IsFinite(X) || !double.IsFinite(Y) || !double.IsFinite(Size)) return false;

        Start = Math.Clamp(Start, 0, Math.Max(0, duration));
        // End is kept at least MinLength past Start; with Start 10 and duration 10 this gives End
        // 10.1, beyond the clip.
        End = Math.Clamp(End, Start + MinLength, Math.Max(Start + MinLength, duration));

        Size = Math.Clamp(Size, MinSize, MaxSize);

        Color = CaptionStyle.CleanColor(Color, CaptionStyle.DefaultColor);
        Outline = CaptionStyle.CleanColor(Outline, CaptionStyle.DefaultOutline);
        OutlineWidth = double.IsFinite(OutlineWidth) ? Math.Clamp(OutlineWidth, 0, MaxOutline) : CaptionStyle.DefaultOutlineWidth;
        Opacity = OpacityField.Clean(Opacity);
        if (!Enum.IsDefined(Align)) Align = CaptionAlign.Center;

        // Zero or negative size means the resolution is unknown, so position is left as loaded.
        if (width > 0 && height > 0)
        {
            X = Math.Clamp(X, 0, width);
            Y = Math.Clamp(Y, 0, height);
        }
        // False only if rounding leaves End not after Start, so the caller can drop it.
        return End > Start;
    }
}

/// <summary>한 프로젝트의 자막 묶음과 그 자막을 놓은 해상도.</summary>
public sealed class CaptionSet
{
    /// <summary>자막을 놓은 영상의 해상도.</summary>
    public int Width { get; set; }
    public int Height { get; set; }

    public double Duration { get; set; }
    public string Font { get; set; } = CaptionStyle.DefaultFont;
    public List<Caption> Captions { get; set; } = [];
}

/// <summary>불러오고 내보내기, 옛 형식을 너그럽게 읽는다.</summary>
public static class CaptionFile
{
    public const string Filter = "EVRARO 자막|*.captions.json;*.json";

    public static string PathFor(string clip) => MediaFolders.CaptionsPathFor(clip);

    public static CaptionSet Read(string path)
    {
        var text = File.ReadAllText(path);
        // 옛 형식은 자막 배열이 문서 전체였다.
        if (text.TrimStart().StartsWith('[')) return new CaptionSet { Captions = JsonSerializer.Deserialize<List<Caption>>(text) ?? [] };
        return JsonSerializer.Deserialize<CaptionSet>(text) ?? new CaptionSet();
    }

    /// <summary>임시 파일에 쓴 뒤 바꿔 끼워, 쓰다 끊겨도 원래 파일이 남는다.</summary>
    public static void Write(string path, CaptionSet set)
    {
        var temp = path + ".tmp";
        // The temp name is fixed per target, so two writers to the same path would share it.
        File.WriteAllText(temp, JsonSerializer.Serialize(set, new JsonSerializerOptions { WriteIndented = true }));
        // Overwrite is true so the move replaces the existing file in one step.
        File.Move(temp, path, true);
    }
}

/// <summary>
/// 자막 모양의 약속 — 표시와 내보내기가 모두 이 값을 쓰니 두 결과가 같아진다.
/// </summary>
public static class CaptionStyle
{
    public const string DefaultFont = "Malgun Gothic";
    public const string DefaultColor = "#FFFFFF";
    public const string DefaultOutline = "#000000";
    public const double DefaultOutlineWidth = 0.06;

    /// <summary>글자판 둘레의 여백 비율.</summary>
    public const double FrameMargin = 0.05;

    public static string CleanColor(string? value, string fallback) => Editing.ProjectRules.CleanColor(value, fallback);

    /// <summary>글자판의 크기 — 글자 전체를 한 번에 잰다.</summary>
    public static Size Block(Caption caption, string font)
    {
        var measured = Measure(caption, font);
        return new Size(measured.Width, measured.Height);
    }

    /// <summary>클립의 글자와 모양으로 잰다.</summary>
    public static Size Block(Editing.CaptionClip clip, string font) => Block(Measured(clip), font);

    /// <summary>글자판의 폭.</summary>
    public static double BlockWidth(Caption caption, string font) => Measure(caption, font).Width;

    /// <summary>
    /// Only the fields that affect measurement are copied; colour and outline do not change the
    /// size.
    /// </summary>
    private static Caption Measured(Editing.CaptionClip clip) =>
        new() { Text = clip.Text, Size = clip.Look.Size, Bold = clip.Look.Bold, Italic = clip.Look.Italic };

    /// <summary>
    /// Empty text is measured as the default text so a new caption never gets a zero-size frame;
    /// size is floored at 4.
    /// </summary>
    private static FormattedText Measure(Caption caption, string font) =>
        new(string.IsNullOrEmpty(caption.Text) ? Caption.DefaultText : caption.Text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily(string.IsNullOrWhiteSpace(font) ? DefaultFont : font),
                caption.Italic ? FontStyles.Italic : FontStyles.Normal, caption.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
            Math.Max(4, caption.Size), Brushes.White, 1.0);

    public static Brush Brush(string? value, string fallback) => HexColor.Brush(value, fallback);

    public static Color ToColor(string? value, string fallback) => HexColor.ToColor(value, fallback);
}

/// <summary>수평 정렬 — 자막의 X 가 글자판의 왼쪽·가운데·오른쪽 중 어디인지.</summary>
public enum CaptionAlign { Left, Center, Right }
