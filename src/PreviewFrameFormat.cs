namespace AX.Media;

/// <summary>The pixel layout of a cached preview frame.</summary>
public enum PreviewFrameFormat { Bgra, I420 }
