using System;

namespace QuanoRen.Actions
{
    // Opens a web address.
    [Serializable]
    public class GoToUrlAction : JigActionBase
    {
        public const string TypeName = "GoToUrl";

        public static GoToUrlAction Create(string url, string target, float delay, float duration, bool runOnce)
        {
            var action = new GoToUrlAction();
            action.Init(TypeName, target, delay, duration, runOnce, new JigActionParameterString(url));
            return action;
        }

        public override string DisplayName => "Go to URL";

        public override void Run(string triggeredBy)
        {
            if (string.IsNullOrEmpty(Value))
            {
                return;
            }
            OpenUrlWrapper.OpenUrl(Value.Contains("://") ? Value : "https://" + Value);
        }

        protected override bool IsAllowed(bool goToStepAllowed, bool goToUrlAllowed, bool goToJigAllowed)
        {
            return goToUrlAllowed;
        }
    }
}
