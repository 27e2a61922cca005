// DOTween replacement: the DOTween and DOVirtual entry points and the hidden object whose Update moves every
// playing tween on each frame.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DG.Tweening
{
    public static class DOTween
    {
        static readonly List<Tween> s_Tweens = new List<Tween>();
        static TweenRunner s_Runner;

        public static Ease defaultEaseType = Ease.OutQuad;
        public static bool defaultAutoKill = true;

        internal static T Register<T>(T tween) where T : Tween
        {
            if (s_Runner == null)
            {
                s_Tweens.Clear();
                var go = new GameObject("[DOTween]");
                Object.DontDestroyOnLoad(go);
                s_Runner = go.AddComponent<TweenRunner>();
            }
            tween.autoKill = defaultAutoKill;
            s_Tweens.Add(tween);
            return tween;
        }

        internal static void Detach(Tween tween) => s_Tweens.Remove(tween);

        internal static void Update()
        {
            foreach (Tween t in s_Tweens.ToArray())
                t.Step(t.timeScale * (t.isIndependentUpdate ? Time.unscaledDeltaTime : Time.deltaTime));
            s_Tweens.RemoveAll(t => !t.active);
        }

        internal static void Clear() => s_Tweens.Clear();

        static IEnumerable<Tween> Matching(object targetOrId) =>
            s_Tweens.Where(t => t.active && (Equals(t.target, targetOrId) || Equals(t.id, targetOrId))).ToArray();

        public static Sequence Sequence() => Register(new Sequence());

        public static Tweener To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration) =>
            Register(new ValueTweener<float>(getter, setter, endValue, duration, Mathf.LerpUnclamped));

        public static Tweener To(DOGetter<int> getter, DOSetter<int> setter, int endValue, float duration) =>
            Register(new ValueTweener<int>(getter, setter, endValue, duration, (a, b, t) => Mathf.RoundToInt(Mathf.LerpUnclamped(a, b, t))));

        public static Tweener To(DOGetter<Vector2> getter, DOSetter<Vector2> setter, Vector2 endValue, float duration) =>
            Register(new ValueTweener<Vector2>(getter, setter, endValue, duration, Vector2.LerpUnclamped));

        public static Tweener To(DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3 endValue, float duration) =>
            Register(new ValueTweener<Vector3>(getter, setter, endValue, duration, Vector3.LerpUnclamped));

        public static Tweener To(DOGetter<Color> getter, DOSetter<Color> setter, Color endValue, float duration) =>
            Register(new ValueTweener<Color>(getter, setter, endValue, duration, Color.LerpUnclamped));

        internal static Tweener To<T>(DOGetter<T> getter, DOSetter<T> setter, T endValue, float duration, System.Func<T, T, float, T> evaluate) =>
            Register(new ValueTweener<T>(getter, setter, endValue, duration, evaluate));

        public static int Kill(object targetOrId, bool complete = false)
        {
            int n = 0;
            foreach (Tween t in Matching(targetOrId))
            {
                t.Kill(complete);
                n++;
            }
            return n;
        }

        public static int KillAll(bool complete = false)
        {
            Tween[] all = s_Tweens.ToArray();
            foreach (Tween t in all) t.Kill(complete);
            return all.Length;
        }

        public static int Complete(object targetOrId, bool withCallbacks = false)
        {
            Tween[] found = Matching(targetOrId).ToArray();
            foreach (Tween t in found) t.Complete(withCallbacks);
            return found.Length;
        }

        public static int CompleteAll(bool withCallbacks = false)
        {
            Tween[] all = s_Tweens.Where(t => t.active).ToArray();
            foreach (Tween t in all) t.Complete(withCallbacks);
            return all.Length;
        }

        // Tweens that are active, not complete and not paused.
        public static int TotalPlayingTweens() => s_Tweens.Count(t => t.active && !t.complete && t.playing);

        public static int Play(object targetOrId)
        {
            Tween[] found = Matching(targetOrId).ToArray();
            foreach (Tween t in found) t.Play();
            return found.Length;
        }

        public static int Pause(object targetOrId)
        {
            Tween[] found = Matching(targetOrId).ToArray();
            foreach (Tween t in found) t.Pause();
            return found.Length;
        }

        public static int Restart(object targetOrId, bool includeDelay = true)
        {
            Tween[] found = Matching(targetOrId).ToArray();
            foreach (Tween t in found) t.Restart(includeDelay);
            return found.Length;
        }

        public static bool IsTweening(object targetOrId, bool alsoCheckIfIsPlaying = false) =>
            Matching(targetOrId).Any(t => !t.complete && (!alsoCheckIfIsPlaying || t.playing));
    }

    public static class DOVirtual
    {
        public static Tweener Float(float from, float to, float duration, TweenCallback<float> onVirtualUpdate)
        {
            float value = from;
            return DOTween.To(() => value, x => { value = x; onVirtualUpdate(x); }, to, duration);
        }

        public static Tween DelayedCall(float delay, TweenCallback callback, bool ignoreTimeScale = true)
        {
            Sequence s = DOTween.Sequence();
            s.AppendInterval(delay).AppendCallback(callback);
            s.isIndependentUpdate = ignoreTimeScale;
            return s;
        }
    }

    // The hidden object of the frame loop that moves the tweens.
    internal sealed class TweenRunner : MonoBehaviour
    {
        void Update() => DOTween.Update();
        void OnDestroy() => DOTween.Clear();
    }
}
