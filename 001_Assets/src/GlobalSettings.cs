// Settings shared across the app.
public static class GlobalSettings
{
    // Seconds a press is held before it counts as a long press.
    public const float LongPressDuration = 0.5f;

    // The scale that models imported before true scale carry, over their true size.
    public const float LegacyGlobalScale = 0.1f;

    // Seconds of the app's tweens.
    public const float TweenSuperFast = 0.1f;
    public const float TweenSlow = 0.5f;
}
