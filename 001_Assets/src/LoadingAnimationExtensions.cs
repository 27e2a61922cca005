using DG.Tweening;
using UnityEngine;

// The spinning of a loading icon.
public static class LoadingAnimationExtensions
{
    // Spins the icon clockwise, one turn every `duration` seconds, until its tween is killed.
    public static Tweener DoLoadingAnimation(this RectTransform rectTransform, float duration = 1f)
    {
        rectTransform.DOKill();
        rectTransform.localEulerAngles = Vector3.zero;
        return rectTransform.DOLocalRotate(new Vector3(0f, 0f, -360f), duration, RotateMode.FastBeyond360)
            .SetEase(Ease.Linear)
            .SetLoops(-1, LoopType.Restart);
    }
}
