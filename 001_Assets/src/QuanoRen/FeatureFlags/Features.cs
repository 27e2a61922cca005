namespace QuanoRen.FeatureFlags
{
    // Features switched on for this build.
    public static class Features
    {
        public static bool IsReplaceModelEnabled = true;
        public static bool IsCameraViewpointsEnabled = true;
        public static bool IsAIThumbnailsEnabled = false;
    }
}
