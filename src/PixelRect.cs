namespace EVRARO.Editing;

/// <summary>픽셀 사각형.</summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height);
