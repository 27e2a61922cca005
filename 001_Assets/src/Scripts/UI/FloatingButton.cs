/*
 * Button that, when shown, activates, jumps to _startPosition at zero alpha, then fades in while
 * sliding vertically to _targetPosition over 0.8 seconds. Hiding deactivates it at once with no
 * animation.
 */
using DG.Tweening;
using UnityEngine;

namespace QuanoRen.UI
{
    public class FloatingButton : MonoBehaviour
    {
        [Header("Settings")]
        [SerializeField] private float _startPosition = 0.0f;
        [SerializeField] private float _targetPosition = 0.0f;

        [Header("Components")]
        [SerializeField] private RectTransform _rectTranform = null;
        [SerializeField] private CanvasGroup _canvasGroup = null;

        public void Show()
        {
            gameObject.SetActive(true);

            // Running tweens on both targets are killed first, so a repeated Show restarts cleanly
            // instead of blending with the half-finished one.
            DOTween.Kill(_rectTranform);
            DOTween.Kill(_canvasGroup);

            _rectTranform.anchoredPosition = new Vector2(0.0f, _startPosition);
            _canvasGroup.alpha = 0.0f;

            _canvasGroup.DOFade(1.0f, 0.8f);
            _rectTranform.DOAnchorPosY(_targetPosition, 0.8f);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }
    }
}
