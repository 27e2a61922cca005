namespace QuanoRen.Core
{
    // The graphics levels the user can pick; Default leaves it to the app (medium).
    public enum GraphicsQuality
    {
        Default,
        Low,
        Medium,
        High,
        VeryHigh
    }
}
