namespace EVRARO;

/// <summary>How a keyframe's value goes to the next one; Linear is the default.</summary>
public enum Ease { Linear, Smooth, Hold }
