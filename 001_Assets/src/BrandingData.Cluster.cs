public partial class BrandingData
{
    public OverLimitWarning OverLimitWarning = new OverLimitWarning();
}
