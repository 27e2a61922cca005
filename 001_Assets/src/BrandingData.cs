using System;

// What the owner's plan allows the jig's viewers, as the server sent it.
[Serializable]
public class BrandingData
{
    public bool ShouldShowPreviewBanner;
    public BrandingSubscription Subscription = new BrandingSubscription();
    public OverLimitWarning OverLimitWarning = new OverLimitWarning();

    public bool HasMaxStepLimit => Subscription != null && Subscription.ViewJigStepMax > 0;

    [Serializable]
    public class BrandingSubscription
    {
        // 0: no limit.
        public int ViewJigStepMax;
        public AllowedJigActions AllowJigActions = new AllowedJigActions();
    }
}
