using System;

namespace QuanoRen.Core.Data
{
    // A run of steps (StartStepIndex..EndStepIndex, both included) that plays as one animation: once
    // ("playthrough"), repeated ("loop") or forth and back ("boomerang"), as the properties panel writes them.
    // RepeatCount -1 repeats until stopped.
    [Serializable]
    public class AnimationGroup : ICloneable
    {
        public const string Playthrough = "playthrough";
        public const string Loop = "loop";
        public const string Boomerang = "boomerang";

        public string GroupId;
        public string DisplayType = Playthrough;
        public int StartStepIndex;
        public int EndStepIndex;
        public int RepeatCount;
        public bool NavigateAsOneStep;

        public bool IsLoop => DisplayType == Loop;
        public bool IsBoomerang => DisplayType == Boomerang;
        public bool SupportsRepeat => IsLoop || IsBoomerang;

        public bool ContainsStep(int stepIndex)
        {
            return stepIndex >= StartStepIndex && stepIndex <= EndStepIndex;
        }

        // A repeating type starts repeating until stopped; a playthrough plays once.
        public static int DefaultRepeatCount(string displayType)
        {
            return displayType == Loop || displayType == Boomerang ? -1 : 0;
        }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
