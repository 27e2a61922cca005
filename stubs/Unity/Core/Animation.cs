// Stand-in for Unity's curves, gradients and Animator: a curve evaluates its keys as Unity's Hermite spline does,
// a gradient blends its colour and alpha keys, an Animator keeps the state it was told to play and the triggers set.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8 }

    public struct Keyframe
    {
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }

        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
    }

    [Serializable]
    public class AnimationCurve
    {
        List<Keyframe> m_Keys;

        public AnimationCurve(params Keyframe[] keys) { m_Keys = keys.OrderBy(k => k.time).ToList(); }
        public AnimationCurve() : this(new Keyframe[0]) { }

        public Keyframe[] keys { get => m_Keys.ToArray(); set => m_Keys = value.OrderBy(k => k.time).ToList(); }
        public int length => m_Keys.Count;
        public Keyframe this[int index] => m_Keys[index];
        public WrapMode preWrapMode { get; set; }
        public WrapMode postWrapMode { get; set; }

        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));

        public int AddKey(Keyframe key)
        {
            if (m_Keys.Any(k => k.time == key.time)) return -1;
            m_Keys.Add(key);
            m_Keys = m_Keys.OrderBy(k => k.time).ToList();
            return m_Keys.IndexOf(key);
        }

        // Clamped to the first and last keys; between two keys, the cubic Hermite of their values and tangents.
        public float Evaluate(float time)
        {
            if (m_Keys.Count == 0) return 0f;
            if (time <= m_Keys[0].time) return m_Keys[0].value;
            if (time >= m_Keys[m_Keys.Count - 1].time) return m_Keys[m_Keys.Count - 1].value;
            int i = 1;
            while (m_Keys[i].time < time) i++;
            Keyframe a = m_Keys[i - 1], b = m_Keys[i];
            float dt = b.time - a.time;
            float t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
            return (2f * t3 - 3f * t2 + 1f) * a.value + (t3 - 2f * t2 + t) * dt * a.outTangent
                 + (-2f * t3 + 3f * t2) * b.value + (t3 - t2) * dt * b.inTangent;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float tangent = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, tangent), new Keyframe(timeEnd, valueEnd, tangent, 0f));
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);
    }

    public struct GradientColorKey
    {
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
        public Color color;
        public float time;
    }

    public struct GradientAlphaKey
    {
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
        public float alpha;
        public float time;
    }

    public enum GradientMode { Blend = 0, Fixed = 1 }

    [Serializable]
    public class Gradient
    {
        GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode { get; set; }
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])m_ColorKeys.Clone(); set => m_ColorKeys = value.OrderBy(k => k.time).ToArray(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])m_AlphaKeys.Clone(); set => m_AlphaKeys = value.OrderBy(k => k.time).ToArray(); }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        public Color Evaluate(float time)
        {
            Color c = Blend(m_ColorKeys.Select(k => (k.time, k.color)).ToArray(), time, Color.Lerp, Color.white);
            c.a = Blend(m_AlphaKeys.Select(k => (k.time, k.alpha)).ToArray(), time, Mathf.Lerp, 1f);
            return c;
        }

        T Blend<T>((float time, T value)[] keys, float time, Func<T, T, float, T> lerp, T none)
        {
            if (keys.Length == 0) return none;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].time)
                    return mode == GradientMode.Fixed ? keys[i].value : lerp(keys[i - 1].value, keys[i].value, (time - keys[i - 1].time) / Mathf.Max(1E-06f, keys[i].time - keys[i - 1].time));
            return keys[keys.Length - 1].value;
        }
    }

    public struct AnimatorStateInfo
    {
        internal int m_NameHash;
        public float normalizedTime { get; internal set; }
        public float length { get; internal set; }
        public int shortNameHash => m_NameHash;
        public bool IsName(string name) => Animator.StringToHash(name) == m_NameHash;
    }

    // No animation clips are loaded: a state played runs for one second of normalized time, and a trigger stays
    // set until it is reset.
    public class Animator : Behaviour
    {
        readonly HashSet<string> m_Triggers = new HashSet<string>();
        readonly Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        readonly Dictionary<string, bool> m_Bools = new Dictionary<string, bool>();
        int m_State;
        float m_StartTime;

        public float speed { get; set; } = 1f;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public static int StringToHash(string name) => name?.GetHashCode() ?? 0;

        public void Play(string stateName) => Play(stateName, -1, 0f);
        public void Play(string stateName, int layer) => Play(stateName, layer, 0f);

        public void Play(string stateName, int layer, float normalizedTime)
        {
            m_State = StringToHash(stateName);
            m_StartTime = Time.time - normalizedTime / Mathf.Max(1E-06f, speed);
        }

        public void SetTrigger(string name) => m_Triggers.Add(name);
        public void ResetTrigger(string name) => m_Triggers.Remove(name);
        public bool GetTrigger(string name) => m_Triggers.Contains(name);
        public void SetFloat(string name, float value) => m_Floats[name] = value;
        public float GetFloat(string name) => m_Floats.TryGetValue(name, out float v) ? v : 0f;
        public void SetBool(string name, bool value) => m_Bools[name] = value;
        public bool GetBool(string name) => m_Bools.TryGetValue(name, out bool v) && v;
        public bool IsInTransition(int layerIndex) => false;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) =>
            new AnimatorStateInfo { m_NameHash = m_State, normalizedTime = (Time.time - m_StartTime) * speed, length = 1f };
    }

    public class RuntimeAnimatorController : Object
    {
    }
}
