using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace QuanoRen.Core.Data
{
    // How the jig goes from one step to the next: on a tap ("manual") or by itself ("autoplay") after a delay,
    // with which easing and how long. Unset values (-1, null) take the defaults; "wrap" is the last step to the first.
    [Serializable]
    public class TransitionData
    {
        public const string MANUAL = "manual";
        public const string AUTOPLAY = "autoplay";
        public const string WRAP_KEY = "wrap";
        public const float MIN_DELAY = 0f;
        public const float MAX_DELAY = 60f;
        public const float MIN_DURATION = 0.1f;
        public const float MAX_DURATION = 10f;

        public string Trigger = MANUAL;
        public float DelayBeforeNext = -1f;
        public string EasingType;
        public float TransitionDuration = -1f;

        public static TransitionData Default => new TransitionData
        {
            Trigger = MANUAL,
            DelayBeforeNext = 3f,
            EasingType = "easeOut",
            TransitionDuration = -1f
        };

        public bool HasTransitionDuration => TransitionDuration >= 0f;

        public static string KeyForIndex(int index)
        {
            return index.ToString(CultureInfo.InvariantCulture);
        }

        // The override of that transition over the defaults; the one after the last step is "wrap".
        public static TransitionData ResolveByIndex(Dictionary<string, TransitionData> overrides, int index, int totalSteps = -1)
        {
            var key = totalSteps >= 0 && index >= totalSteps ? WRAP_KEY : KeyForIndex(index);
            return Resolve(overrides, key);
        }

        public static TransitionData Resolve(Dictionary<string, TransitionData> overrides, int index)
        {
            return Resolve(overrides, KeyForIndex(index));
        }

        private static TransitionData Resolve(Dictionary<string, TransitionData> overrides, string key)
        {
            var resolved = Default;
            if (overrides == null || !overrides.TryGetValue(key, out var data) || data == null) return resolved;
            if (!string.IsNullOrEmpty(data.Trigger)) resolved.Trigger = data.Trigger;
            if (data.DelayBeforeNext >= 0f) resolved.DelayBeforeNext = data.DelayBeforeNext;
            if (!string.IsNullOrEmpty(data.EasingType)) resolved.EasingType = data.EasingType;
            if (data.TransitionDuration >= 0f) resolved.TransitionDuration = data.TransitionDuration;
            return resolved;
        }

        public static TransitionData GetOrCreate(Dictionary<string, TransitionData> overrides, string key)
        {
            if (!overrides.TryGetValue(key, out var data) || data == null)
            {
                data = new TransitionData();
                overrides[key] = data;
            }
            return data;
        }

        public static bool IsFieldMixed<T>(List<TransitionData> transitions, Func<TransitionData, T> field)
        {
            if (transitions == null || transitions.Count < 2) return false;
            var first = field(transitions[0]);
            return transitions.Skip(1).Any(t => !EqualityComparer<T>.Default.Equals(field(t), first));
        }

        // Seconds as the fields show them: "1.5s"; an unset value shows blank.
        public static string FormatSeconds(float seconds)
        {
            if (seconds < 0f) return string.Empty;
            return Math.Round(seconds, 2).ToString("0.##", CultureInfo.InvariantCulture) + "s";
        }

        // Reads "1.5", "1,5", "1.5s" or "1.5 s".
        public static bool TryParseTimeValue(string text, out float seconds)
        {
            seconds = 0f;
            if (string.IsNullOrWhiteSpace(text)) return false;
            var s = text.Trim().TrimEnd('s', 'S').Trim().Replace(',', '.');
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) && seconds >= 0f;
        }

        // Lets through digits and one decimal separator only.
        public static char ValidateNumericInput(string text, int charIndex, char addedChar)
        {
            if (char.IsDigit(addedChar)) return addedChar;
            if ((addedChar == '.' || addedChar == ',') && text.IndexOf('.') < 0 && text.IndexOf(',') < 0) return addedChar;
            return '\0';
        }

        public static float ClampDelay(float seconds)
        {
            return Math.Clamp(seconds, MIN_DELAY, MAX_DELAY);
        }

        public static float ClampDuration(float seconds)
        {
            return Math.Clamp(seconds, MIN_DURATION, MAX_DURATION);
        }

        // Transitions [from, to) go back to a tap.
        public static void ClearAutoplayForRange(Dictionary<string, TransitionData> overrides, int from, int to)
        {
            if (overrides == null) return;
            for (var i = from; i < to; i++)
            {
                if (overrides.TryGetValue(KeyForIndex(i), out var data) && data != null)
                {
                    data.Trigger = MANUAL;
                    data.DelayBeforeNext = -1f;
                }
            }
        }

        // An animation group plays its steps one after another: each of its transitions goes by itself.
        public static void EnforceAutoplayForGroup(Dictionary<string, TransitionData> overrides, AnimationGroup group)
        {
            if (overrides == null || group == null) return;
            for (var i = group.StartStepIndex; i < group.EndStepIndex; i++)
            {
                var data = GetOrCreate(overrides, KeyForIndex(i));
                data.Trigger = AUTOPLAY;
                if (data.DelayBeforeNext < 0f) data.DelayBeforeNext = 0f;
            }
        }

        public static void SetGroupDelay(Dictionary<string, TransitionData> overrides, AnimationGroup group, float delay)
        {
            if (overrides == null || group == null) return;
            for (var i = group.StartStepIndex; i < group.EndStepIndex; i++)
            {
                var data = GetOrCreate(overrides, KeyForIndex(i));
                data.Trigger = AUTOPLAY;
                data.DelayBeforeNext = delay;
            }
        }

        public TransitionData Clone()
        {
            return (TransitionData)MemberwiseClone();
        }
    }
}
