// Settings shared across the app.
public static class GlobalSettings
{
    // Seconds a press is held before it counts as a long press.
    public const float LongPressDuration = 0.5f;
}
