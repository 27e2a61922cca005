using System;
using System.Collections.Generic;

namespace QuanoRen.Actions
{
    // Something a tap on an element does in the viewer (go to a step, open a URL, open another jig). Its first
    // parameter is its value. An action whose kind the plan does not allow is gated: it stays listed but does not run.
    [Serializable]
    public abstract class JigActionBase
    {
        public string Type;
        public string Target = "self";
        public float Delay;
        public float Duration;
        public bool RunOnce;
        public bool IsUnique = true;
        public List<JigActionParameter> Parameters = new List<JigActionParameter>();

        public string Value => Parameters.Count > 0 && Parameters[0] != null ? Parameters[0].ValueAsString : string.Empty;

        public abstract string DisplayName { get; }

        public virtual string DisplayValue => Value;

        public string GetShortType()
        {
            return Type;
        }

        public abstract void Run(string triggeredBy);

        // Gated by the plan of the team that owns the open jig, when the server said so.
        public bool IsFeatureGatedForJigOwner
        {
            get
            {
                var dataManager = JigSingleton<DataManager>.Instance;
                var subscription = dataManager != null ? dataManager.JigData?.BrandingData?.Subscription : null;
                if (subscription == null)
                {
                    return false;
                }
                var allowed = subscription.AllowJigActions;
                return !IsAllowed(allowed.IsGoToStepAllowed, allowed.IsGoToUrlAllowed, allowed.IsGoToJigAllowed);
            }
        }

        // Gated by the plan of the signed-in user's team.
        public bool IsFeatureGatedForCurrentTenant
        {
            get
            {
                var accountManager = JigSingleton<AccountManager>.Instance;
                var subscription = accountManager != null ? accountManager.CurrentTenant?.Subscription : null;
                if (subscription == null)
                {
                    return false;
                }
                var allowed = subscription.AllowJigActions;
                return !IsAllowed(allowed.IsGoToStepAllowed, allowed.IsGoToUrlAllowed, allowed.IsGoToJigAllowed);
            }
        }

        protected abstract bool IsAllowed(bool goToStepAllowed, bool goToUrlAllowed, bool goToJigAllowed);

        protected void Init(string type, string target, float delay, float duration, bool runOnce, params JigActionParameter[] parameters)
        {
            Type = type;
            Target = target;
            Delay = delay;
            Duration = duration;
            RunOnce = runOnce;
            Parameters = new List<JigActionParameter>(parameters);
        }
    }
}
