using System.Collections.Generic;

namespace QuanoRen.Analytics
{
    public static partial class JigAnalytics
    {
        static partial void Send(string name, Dictionary<string, object> parameters)
        {
            AnalyticsManager.LogActivity(name, parameters);
        }
    }
}
