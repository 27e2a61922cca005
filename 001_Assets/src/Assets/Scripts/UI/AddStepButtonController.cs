/*
 * Animates the add-step button. It runs a looping attention nudge with a delayed tooltip, and on
 * hover a small lift and thumbnail zoom. The NudgeIsPlaying flag, set by SetNudgeVisibility, makes
 * both hover handlers return early while the nudge runs. OnDestroy kills every tween the class
 * starts.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class AddStepButtonController : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] private Button _addStepButton;
        [SerializeField] private FeedbackController _feedbackController;
        [SerializeField] private CanvasGroup _tooltipCanvasGroup;
        [SerializeField] private Graphic _backgroundGraphic;
        [SerializeField] private Color _createNudgeFeedbackColor;

        [Header("Hover")]
        [SerializeField] private RectTransform _visualRoot;
        [SerializeField] private float _hoverLiftAmount = 4f;
        [SerializeField] private float _hoverLiftDuration = 0.15f;
        [SerializeField] private JigUISVGImage _thumbnail;
        [SerializeField] private float _thumbnailHoverScale = 1.08f;
        [SerializeField] private float _thumbnailHoverDuration = 0.1f;

        public Button AddStepButton => _addStepButton;
        public bool NudgeIsPlaying { get; private set; }

        /// <summary>
        /// Null means no nudge sequence exists. SetNudgeVisibility builds one only then, so
        /// repeated show calls do not stack a second looping sequence.
        /// </summary>
        private Sequence _nudgeSequence;
        private Tween _thumbnailTween;
        private Tween _visualRootTween;

        private void Awake()
        {
            // The feedback controller starts disabled, and nothing in this class enables it.
            _feedbackController.enabled = false;
        }

        private void OnDestroy()
        {
            _nudgeSequence?.Kill(false);
            _thumbnailTween?.Kill(false);
            _visualRootTween?.Kill(false);
            _tooltipCanvasGroup.DOKill(false);
        }

        public void SetNudgeVisibility(bool isOn)
        {
            var uiController = JigSingleton<UIController>.Instance;
            // During a tutorial, a request to show falls through to the hide branch, so the nudge
            // is stopped rather than started.
            if (isOn && !uiController.TutoController.IsTutorial)
            {
                // The tooltip is reset to transparent, then fades in over 0.3 s after a 2.5 s
                // wait.
                _tooltipCanvasGroup.alpha = 0f;
                _tooltipCanvasGroup.gameObject.SetActive(true);
                _tooltipCanvasGroup.DOFade(1f, 0.3f).SetDelay(2.5f);

                NudgeIsPlaying = true;

                if (_nudgeSequence == null)
                {
                    _nudgeSequence = DOTween.Sequence();

                    var buttonMovement = _addStepButton.transform.DOPunchScale(Vector3.one * 0.09f, 1f, 4, 9f).SetEase(Ease.InOutBack).SetDelay(2.5f);

                    // The sequence punches the button's scale while tinting the background to the
                    // nudge color, then fades the background back to white. SetLoops(-1) repeats
                    // this until the sequence is killed.
                    _nudgeSequence.Append(buttonMovement)
                        .Join(_backgroundGraphic.DOColor(_createNudgeFeedbackColor, 0.2f))
                        .Append(_backgroundGraphic.DOColor(Color.white, 0.15f).SetDelay(0.3f))
                        .SetLoops(-1);
                }
            }
            else
            {
                _nudgeSequence?.Kill(false);
                // Nulled so the next show builds a fresh sequence.
                _nudgeSequence = null;
                _tooltipCanvasGroup.DOKill(false);
                // Killing the sequence does not complete it, so the background color is reset by
                // hand.
                _backgroundGraphic.color = Color.white;
                _tooltipCanvasGroup.gameObject.SetActive(false);

                NudgeIsPlaying = false;
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Skip hover animation during nudge to avoid interrupting nudge movement
            if (NudgeIsPlaying)
            {
                return;
            }

            // Earlier hover tweens are killed first so enter and exit tweens never run against
            // each other.
            _thumbnailTween?.Kill(false);
            _visualRootTween?.Kill(false);

            _thumbnailTween = _thumbnail.transform.DOScale(Vector3.one * _thumbnailHoverScale, _thumbnailHoverDuration);
            // Both targets are absolute, so exit always returns the visual root to y 0 and the
            // thumbnail to scale 1, whatever their values when the hover began.
            _visualRootTween = _visualRoot.DOAnchorPosY(_hoverLiftAmount, _hoverLiftDuration);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // Skip hover animation during nudge to avoid interrupting nudge movement
            if (NudgeIsPlaying)
            {
                return;
            }

            _thumbnailTween?.Kill(false);
            _visualRootTween?.Kill(false);

            _thumbnailTween = _thumbnail.transform.DOScale(Vector3.one, _thumbnailHoverDuration);
            _visualRootTween = _visualRoot.DOAnchorPosY(0f, _hoverLiftDuration);
        }
    }
}
