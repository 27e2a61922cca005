using System;
using UnityEngine;

namespace QuanoRen.Core.Authorization.Tenant
{
    public enum SubscriptionTier
    {
        FREE,
        STARTER,
        ORG
    }

    public enum ManagedByType
    {
        team_manager,
        sales
    }

    // Whether the plan's jig limit counts the team's jigs or each member's.
    public enum MaxJigsCountPer
    {
        TENANT,
        TENANT_USER
    }

    // A team as the server sends it: its plan and whether it is over its limits (only as the server says).
    [Serializable]
    public class Tenant
    {
        [Serializable]
        public class SubscriptionData
        {
            public string Tier = "FREE";
            public string TierTypeDisplayName = "Free";
            public string BillingStatus = "unpaid";
            public int TotalSeats;
            public int MaxJigs;
            public string MaxJigsCountPer = "";
            public string ManagedByType = "";

            public SubscriptionTier TierType => Enum.TryParse(Tier, true, out SubscriptionTier t) ? t : SubscriptionTier.FREE;
        }

        public int ID;
        public string Name;
        public SubscriptionData Subscription = new SubscriptionData();
        public OverLimitWarning OverLimitWarning = new OverLimitWarning();

        public static Tenant Deserialize(string json) => JsonUtility.FromJson<Tenant>(json);

        public static MaxJigsCountPer GetMaxJigsCountPer(string value) =>
            string.Equals(value, "tenant_user", StringComparison.OrdinalIgnoreCase) || string.Equals(value, nameof(MaxJigsCountPer.TENANT_USER), StringComparison.OrdinalIgnoreCase)
                ? MaxJigsCountPer.TENANT_USER
                : MaxJigsCountPer.TENANT;
    }
}
