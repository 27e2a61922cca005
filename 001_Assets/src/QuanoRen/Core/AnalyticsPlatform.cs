using System;

namespace QuanoRen.Core
{
    [Flags]
    public enum AnalyticsPlatform
    {
        None = 0,
        Segment = 1
    }

    // The name a profile field is sent under.
    [AttributeUsage(AttributeTargets.Field)]
    public class AnalyticsNameAttribute : Attribute
    {
        public string Name { get; }

        public AnalyticsNameAttribute(string name)
        {
            Name = name;
        }
    }

    // Keeps a profile field out of the traits sent to these platforms.
    [AttributeUsage(AttributeTargets.Field)]
    public class ExcludeFromAnalyticsAttribute : Attribute
    {
        public AnalyticsPlatform ExcludedPlatforms { get; }

        public ExcludeFromAnalyticsAttribute(AnalyticsPlatform excludedPlatforms)
        {
            ExcludedPlatforms = excludedPlatforms;
        }
    }
}
