/*
 * Base for the components that AnimatingPanelController drives: each implements an instant and an
 * animated visibility change and may use the optional ease curves and the tween time.
 */
using DG.Tweening;

using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public abstract class PanelControllerComponent : MonoBehaviour
    {
        [Header("Optional")]
        [SerializeField] protected TweenCurveScriptableObject _showTweenEaseCurve;
        [SerializeField] protected TweenCurveScriptableObject _hideTweenEaseCurve;

        public abstract void SetVisibleImmediate(bool isVisible);

        public abstract void SetVisible(bool isVisible);

        [SerializeField] protected float _tweenTime = 0.3f;
    }
}
