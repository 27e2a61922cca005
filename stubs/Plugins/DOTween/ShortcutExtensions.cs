// DOTween replacement: the DO... shortcuts the project calls. Each tweens the real value of its component (a
// graphic's colour, a rect transform's anchors, a transform's scale...) and has that component as its target.
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public static class ShortcutExtensions
    {
        static Tweener Float(object target, DOGetter<float> getter, DOSetter<float> setter, float end, float duration) =>
            DOTween.To(getter, setter, end, duration).SetTarget(target);

        static Tweener Vector2(object target, DOGetter<Vector2> getter, DOSetter<Vector2> setter, Vector2 end, float duration) =>
            DOTween.To(getter, setter, end, duration).SetTarget(target);

        static Tweener Vector3(object target, DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3 end, float duration) =>
            DOTween.To(getter, setter, end, duration).SetTarget(target);

        static Tweener Color(object target, DOGetter<Color> getter, DOSetter<Color> setter, Color end, float duration) =>
            DOTween.To(getter, setter, end, duration).SetTarget(target);

        static Tweener Punch(object target, DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3 punch, float duration, int vibrato, float elasticity) =>
            DOTween.To(getter, setter, punch, duration, (start, p, t) =>
                    start + p * (Mathf.Sin(t * Mathf.Max(1, vibrato) * Mathf.PI) * (1f - t)))
                .SetEase(Ease.Linear).SetTarget(target);

        // Graphics (Image, Text, TMP texts, SVG images...), canvas groups and materials.
        public static Tweener DOFade(this Graphic target, float endValue, float duration) =>
            Float(target, () => target.color.a, a => target.color = new Color(target.color.r, target.color.g, target.color.b, a), endValue, duration);
        public static Tweener DOColor(this Graphic target, Color endValue, float duration) =>
            Color(target, () => target.color, c => target.color = c, endValue, duration);
        public static Tweener DOFillAmount(this Image target, float endValue, float duration) =>
            Float(target, () => target.fillAmount, v => target.fillAmount = v, Mathf.Clamp01(endValue), duration);
        public static Tweener DOFade(this CanvasGroup target, float endValue, float duration) =>
            Float(target, () => target.alpha, a => target.alpha = a, endValue, duration);
        public static Tweener DOFade(this Material target, float endValue, float duration) =>
            Float(target, () => target.color.a, a => target.color = new Color(target.color.r, target.color.g, target.color.b, a), endValue, duration);
        public static Tweener DOColor(this Material target, Color endValue, float duration) =>
            Color(target, () => target.color, c => target.color = c, endValue, duration);
        public static Tweener DOFloat(this Material target, float endValue, string property, float duration) =>
            Float(target, () => target.GetFloat(property), v => target.SetFloat(property, v), endValue, duration);

        // Transforms.
        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration, bool snapping = false) =>
            Vector3(target, () => target.position, v => target.position = v, endValue, duration);
        public static Tweener DOLocalMove(this Transform target, Vector3 endValue, float duration, bool snapping = false) =>
            Vector3(target, () => target.localPosition, v => target.localPosition = v, endValue, duration);
        public static Tweener DOLocalMoveX(this Transform target, float endValue, float duration, bool snapping = false) =>
            Float(target, () => target.localPosition.x, x => target.localPosition = new Vector3(x, target.localPosition.y, target.localPosition.z), endValue, duration);
        public static Tweener DOLocalMoveY(this Transform target, float endValue, float duration, bool snapping = false) =>
            Float(target, () => target.localPosition.y, y => target.localPosition = new Vector3(target.localPosition.x, y, target.localPosition.z), endValue, duration);
        public static Tweener DOScale(this Transform target, float endValue, float duration) => DOScale(target, UnityEngine.Vector3.one * endValue, duration);
        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration) =>
            Vector3(target, () => target.localScale, v => target.localScale = v, endValue, duration);
        public static Tweener DORotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast) =>
            Euler(target, () => target.eulerAngles, q => target.rotation = q, endValue, duration, mode);
        public static Tweener DOLocalRotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast) =>
            Euler(target, () => target.localEulerAngles, q => target.localRotation = q, endValue, duration, mode);
        public static Tweener DOLocalRotateQuaternion(this Transform target, Quaternion endValue, float duration) =>
            DOTween.To(() => target.localRotation, q => target.localRotation = q, endValue, duration, Quaternion.SlerpUnclamped).SetTarget(target);
        public static Tweener DOBlendableLocalRotateBy(this Transform target, Vector3 byValue, float duration, RotateMode mode = RotateMode.Fast)
        {
            Vector3 applied = UnityEngine.Vector3.zero;
            return DOTween.To(() => applied, v =>
            {
                target.localRotation *= Quaternion.Euler(v - applied);
                applied = v;
            }, byValue, duration).SetTarget(target);
        }
        public static Tweener DOPunchScale(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f) =>
            Punch(target, () => target.localScale, v => target.localScale = v, punch, duration, vibrato, elasticity);

        static Tweener Euler(Transform target, DOGetter<Vector3> getter, DOSetter<Quaternion> setter, Vector3 endValue, float duration, RotateMode mode)
        {
            Vector3 current = getter();
            return DOTween.To(() => current, e =>
            {
                current = e;
                setter(Quaternion.Euler(e));
            }, endValue, duration, (start, end, t) =>
            {
                if (mode == RotateMode.Fast)
                    end = new Vector3(start.x + Mathf.DeltaAngle(start.x, end.x), start.y + Mathf.DeltaAngle(start.y, end.y), start.z + Mathf.DeltaAngle(start.z, end.z));
                else if (mode == RotateMode.WorldAxisAdd || mode == RotateMode.LocalAxisAdd) end = start + end;
                return UnityEngine.Vector3.LerpUnclamped(start, end, t);
            }).SetTarget(target);
        }

        // Rect transforms.
        public static Tweener DOAnchorPos(this RectTransform target, Vector2 endValue, float duration, bool snapping = false) =>
            Vector2(target, () => target.anchoredPosition, v => target.anchoredPosition = v, endValue, duration);
        public static Tweener DOAnchorPosX(this RectTransform target, float endValue, float duration, bool snapping = false) =>
            Float(target, () => target.anchoredPosition.x, x => target.anchoredPosition = new Vector2(x, target.anchoredPosition.y), endValue, duration);
        public static Tweener DOAnchorPosY(this RectTransform target, float endValue, float duration, bool snapping = false) =>
            Float(target, () => target.anchoredPosition.y, y => target.anchoredPosition = new Vector2(target.anchoredPosition.x, y), endValue, duration);
        public static Tweener DOAnchorMin(this RectTransform target, Vector2 endValue, float duration, bool snapping = false) =>
            Vector2(target, () => target.anchorMin, v => target.anchorMin = v, endValue, duration);
        public static Tweener DOAnchorMax(this RectTransform target, Vector2 endValue, float duration, bool snapping = false) =>
            Vector2(target, () => target.anchorMax, v => target.anchorMax = v, endValue, duration);
        public static Tweener DOSizeDelta(this RectTransform target, Vector2 endValue, float duration, bool snapping = false) =>
            Vector2(target, () => target.sizeDelta, v => target.sizeDelta = v, endValue, duration);
        public static Tweener DOPunchAnchorPos(this RectTransform target, Vector2 punch, float duration, int vibrato = 10, float elasticity = 1f, bool snapping = false) =>
            Punch(target, () => target.anchoredPosition, v => target.anchoredPosition = v, punch, duration, vibrato, elasticity);

        // Layout elements, scroll rects and sliders.
        public static Tweener DOMinSize(this LayoutElement target, Vector2 endValue, float duration, bool snapping = false) =>
            Vector2(target, () => new Vector2(target.minWidth, target.minHeight), v => { target.minWidth = v.x; target.minHeight = v.y; }, endValue, duration);
        public static Tweener DONormalizedPos(this ScrollRect target, Vector2 endValue, float duration, bool snapping = false) =>
            Vector2(target, () => target.normalizedPosition, v => target.normalizedPosition = v, endValue, duration);
        public static Tweener DOHorizontalNormalizedPos(this ScrollRect target, float endValue, float duration, bool snapping = false) =>
            Float(target, () => target.horizontalNormalizedPosition, v => target.horizontalNormalizedPosition = v, endValue, duration);
        public static Tweener DOVerticalNormalizedPos(this ScrollRect target, float endValue, float duration, bool snapping = false) =>
            Float(target, () => target.verticalNormalizedPosition, v => target.verticalNormalizedPosition = v, endValue, duration);
        public static Tweener DOValue(this Slider target, float endValue, float duration, bool snapping = false) =>
            Float(target, () => target.value, v => target.value = v, endValue, duration);

        // The project's tolerance overloads: a value already within `tolerance` of its end is set at once
        // (the tween ends on its first frame) instead of being tweened over the duration.
        static Tweener Near(Tweener tween, bool near)
        {
            if (near) tween.duration = 0f;
            return tween;
        }
        public static Tweener DOLocalMove(this Transform target, Vector3 endValue, float duration, float tolerance) =>
            Near(DOLocalMove(target, endValue, duration), (target.localPosition - endValue).magnitude <= tolerance);
        public static Tweener DOLocalRotate(this Transform target, Quaternion endValue, float duration, float tolerance) =>
            DOLocalRotateQuaternion(target, endValue, duration, tolerance);
        public static Tweener DOLocalRotateQuaternion(this Transform target, Quaternion endValue, float duration, float tolerance) =>
            Near(DOLocalRotateQuaternion(target, endValue, duration), Quaternion.Angle(target.localRotation, endValue) <= tolerance);
        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration, float tolerance) =>
            Near(DOScale(target, endValue, duration), (target.localScale - endValue).magnitude <= tolerance);

        // Audio sources: the volume.
        public static Tweener DOFade(this AudioSource target, float endValue, float duration) =>
            Float(target, () => target.volume, v => target.volume = v, endValue, duration);

        // Control of a component's or material's tweens.
        public static int DOKill(this Component target, bool complete = false) => DOTween.Kill(target, complete);
        public static int DOKill(this Material target, bool complete = false) => DOTween.Kill(target, complete);
        public static int DOComplete(this Component target, bool withCallbacks = false) => DOTween.Complete(target, withCallbacks);
        public static int DOComplete(this Material target, bool withCallbacks = false) => DOTween.Complete(target, withCallbacks);
        public static int DORestart(this Component target, bool includeDelay = true) => DOTween.Restart(target, includeDelay);
        public static int DOPause(this Component target) => DOTween.Pause(target);
        public static int DOPlay(this Component target) => DOTween.Play(target);
    }
}
