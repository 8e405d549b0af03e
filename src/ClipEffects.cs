namespace EVRARO.Editing;

/// <summary>Runs a clip through every effect of <see cref="EffectTable"/>, so an edit keeps each effect's numbers right.</summary>
public static class ClipEffects
{
    /// <summary>Every effect checks, including those the clip cannot take: having one is itself a fault.</summary>
    public static void Check(MediaClip clip, Action<string> problem)
    {
        foreach (var effect in EffectTable.All) effect.Check(clip, problem);
    }

    public static MediaClip Clean(MediaClip clip)
    {
        foreach (var effect in EffectTable.All) clip = effect.Clean(clip);
        return clip;
    }

    public static (Clip Front, Clip Back) Split(Clip front, Clip back, long offset)
    {
        foreach (var effect in EffectTable.For(front)) (front, back) = effect.Split(front, back, offset);
        return (front, back);
    }

    public static Clip MoveStart(Clip clip, long by)
    {
        foreach (var effect in EffectTable.For(clip)) clip = effect.MoveStart(clip, by);
        return clip;
    }

    public static Clip FitToLength(Clip clip, bool shrinkInFirst = false)
    {
        foreach (var effect in EffectTable.For(clip)) clip = effect.FitToLength(clip, shrinkInFirst);
        return clip;
    }

    public static Transform ShiftKeys(Transform transform, long by) => TransformEffect.ShiftKeys(transform, by);
}
