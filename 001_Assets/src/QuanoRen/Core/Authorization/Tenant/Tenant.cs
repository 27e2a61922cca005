using System;
using System.Collections.Generic;
using Boomlagoon.JSON;
using UnityEngine;
using QuanoRen.UI;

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

    // A team as the server sends it: its plan, what the plan allows and whether it is over its limits (only as the
    // server says; a plan that says nothing allows nothing paid).
    [Serializable]
    public class Tenant
    {
        [Serializable]
        public class SubscriptionData
        {
            public SubscriptionTier Tier = SubscriptionTier.FREE;
            public string TierTypeDisplayName = "Free";
            public string BillingStatus = "unpaid";
            public string PricingSet = "";
            public int TotalSeats;
            // 0: no limit.
            public int MaxJigs;
            public string MaxJigsCountPer = "";
            public string ManagedByType = "";
            // 0: no limit.
            public int TeamStorageLimitMB;
            public int ModelUploadMaxSizeMB = FileImport.FileImportSettings.ModelSmallMaxSize;
            // 0: no limit.
            public int ViewJigStepMax;
            public bool AllowJigStats;
            public bool AllowWorkshopPropertyPanel;
            public bool AllowMovoJigs;
            public bool AllowPrivateJigs;
            public bool AllowPasswordJigs;
            public bool AllowCustomBranding;
            public AllowedJigActions AllowJigActions = new AllowedJigActions();
            public Features SubscriptionFeatures = new Features();
        }

        // Features the plan gates or the team opted out of.
        [Serializable]
        public class Features
        {
            public bool GlobalAIOptOut;
            public FeatureGate avp = new FeatureGate();
        }

        [Serializable]
        public class FeatureGate
        {
            public bool IsFeatureGated;
        }

        public int ID;
        public string Name;
        public bool HasTenantStyleImage;
        public string ColorHex1 = "";
        public string ColorHex2 = "";
        public SubscriptionData Subscription = new SubscriptionData();
        public OverLimitWarning OverLimitWarning = new OverLimitWarning();
        // Copy permissions the plan does not let the team's jigs use.
        public List<JigMetaData.CopyPermissions> RestrictedJigCopyableByTypes = new List<JigMetaData.CopyPermissions>();

        public bool HasMaxStepLimit => Subscription != null && Subscription.ViewJigStepMax > 0;

        public static Tenant Deserialize(JSONObject json)
        {
            if (json == null)
                return null;
            Tenant tenant = JsonUtility.FromJson<Tenant>(json.ToString());
            tenant?.ReadStyle(json);
            return tenant;
        }

        public static MaxJigsCountPer GetMaxJigsCountPer(string value) =>
            string.Equals(value, "tenant_user", StringComparison.OrdinalIgnoreCase) || string.Equals(value, nameof(MaxJigsCountPer.TENANT_USER), StringComparison.OrdinalIgnoreCase)
                ? MaxJigsCountPer.TENANT_USER
                : MaxJigsCountPer.TENANT;

        [System.NonSerialized]
        public JigUIStyle Style;

        void ReadStyle(JSONObject json)
        {
            Style = JigUIStyle.DefaultPro;
            if (!string.IsNullOrEmpty(ColorHex1))
                Style.Colors[StyleColor.Color1] = ColorHex1.TrimStart('#');
            if (!string.IsNullOrEmpty(ColorHex2))
                Style.Colors[StyleColor.Color2] = ColorHex2.TrimStart('#');
        }
    
    }
}
