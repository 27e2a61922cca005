namespace QuanoRen.UI
{
    // The primary brand colour at the strengths JigUIStyle.GetBrandColor gives.
    public enum BrandColor
    {
        ColorBrandPrimary,
        ColorBrandSecondary,
        ColorBrandTertiary,
        ColorBrandSubtle
    }
}
