using System;

namespace QuanoRen.Actions
{
    // Goes to a step; its value is the step's number as shown (1-based).
    [Serializable]
    public class GoToStageAction : JigActionBase
    {
        public const string TypeName = "GoToStage";

        public static GoToStageAction Create(int stepNumber, string target, float delay, float duration, bool runOnce)
        {
            var action = new GoToStageAction();
            action.Init(TypeName, target, delay, duration, runOnce, new JigActionParameterString(stepNumber.ToString()));
            return action;
        }

        public override string DisplayName => "Go to step";

        public override string DisplayValue => $"Step {Value}";

        public override void Run(string triggeredBy)
        {
            var stageManager = JigSingleton<StageManager>.Instance;
            if (stageManager == null || !int.TryParse(Value, out int stepNumber))
            {
                return;
            }
            int index = stepNumber - 1;
            if (index >= 0 && index < stageManager.StageCount && index != stageManager.CurrentStageIndex)
            {
                stageManager.SetCurrentStage(index);
            }
        }

        protected override bool IsAllowed(bool goToStepAllowed, bool goToUrlAllowed, bool goToJigAllowed)
        {
            return goToStepAllowed;
        }
    }
}
