using System;

namespace QuanoRen.Actions
{
    // Opens another jig; its value is the link it was made from, its parameters the jig's id and name.
    [Serializable]
    public class GoToJigAction : JigActionBase
    {
        public const string TypeName = "GoToJig";

        public static GoToJigAction Create(string jigId, string jigName, string link, string target, float delay,
            float duration, bool runOnce)
        {
            var action = new GoToJigAction();
            action.Init(TypeName, target, delay, duration, runOnce, new JigActionParameterString(link),
                new JigActionParameterString(jigId), new JigActionParameterString(jigName));
            return action;
        }

        public string JigId => Parameters.Count > 1 ? Parameters[1]?.ValueAsString : null;

        public string JigName => Parameters.Count > 2 ? Parameters[2]?.ValueAsString : null;

        public override string DisplayName => "Go to Jig";

        public override string DisplayValue => string.IsNullOrEmpty(JigName) ? Value : JigName;

        public override void Run(string triggeredBy)
        {
            if (string.IsNullOrEmpty(JigId) || JigSingleton<GameManager>.Instance == null)
            {
                return;
            }
            JigSingleton<GameManager>.Instance.TryLoadJig(JigId, 0, false, false, "JigAction");
        }

        protected override bool IsAllowed(bool goToStepAllowed, bool goToUrlAllowed, bool goToJigAllowed)
        {
            return goToJigAllowed;
        }
    }
}
