/*
 * Builds and places the floating panel that Tooltip shows. Create instantiates it, inactive, from
 * the main canvas's prefab. Show fills and sizes the labels and activates the panel invisibly;
 * after the frame's layout it moves the panel beside the cursor and makes it visible. Hide fades
 * it out and destroys it, and CancelHiding can stop that fade while it runs.
 */
using System.Collections;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class TooltipPanelController : MonoBehaviour
    {
        [SerializeField]
        RectTransform _rectTranform;
        public RectTransform RectTranform => _rectTranform;

        [SerializeField] CanvasGroup _canvasGroup;
        [SerializeField] TextMeshProUGUI _leftLabel;
        [SerializeField] LayoutElement _leftLabelLayoutElement;
        [SerializeField] TextMeshProUGUI _rightLabel;

        const float _panelOffset = 16f;
        const float _fadeOutDuration = 0.15f;
        const float _leftLabelMaxWidth = 200f;
        const float _leftLabelLongFormMaxWidth = 854f;

        bool _isLongForm;

        public static TooltipPanelController Create(bool isLongForm = false)
        {
            var parent = JigSingleton<UIController>.Instance.MainCanvasController.transform;
            var panel = Instantiate(JigSingleton<UIController>.Instance.MainCanvasController.TooltipPanel, parent);

            // Disable it, so it's not verisble ignoring the fade-out on show
            panel.gameObject.SetActive(false);
            // The long-form choice is stored only here, so it is fixed for the panel's lifetime.
            panel._isLongForm = isLongForm;

            return panel;
        }

        public void Show(Vector2 mousePosition, string leftText, string rightText)
        {
            // As the last sibling it is drawn after the others, so it renders above the rest of
            // the main canvas.
            transform.SetAsLastSibling();

            _leftLabel.text = leftText;

            #region Left Label Layout Setup
            if (_isLongForm)
            {
                // Long form keeps one line up to 854 units wide and cuts longer text with an
                // ellipsis. Otherwise the label is capped at 200 and wraps, so text wanting 350
                // wraps into a 200-wide column.
                _leftLabelLayoutElement.preferredWidth = Mathf.Clamp(_leftLabel.preferredWidth, 0, _leftLabelLongFormMaxWidth);
                _leftLabel.overflowMode = TextOverflowModes.Ellipsis;
                _leftLabel.textWrappingMode = TextWrappingModes.NoWrap;
            }
            else
            {
                _leftLabelLayoutElement.preferredWidth = Mathf.Clamp(_leftLabel.preferredWidth, 0, _leftLabelMaxWidth);
                _leftLabel.overflowMode = TextOverflowModes.Overflow;
                _leftLabel.textWrappingMode = TextWrappingModes.Normal;
            }
            #endregion
            #region Right Label Layout Setup
            _rightLabel.text = rightText;
            #endregion

            // An empty label is deactivated, so the layout gives it no space.
            _leftLabel.gameObject.SetActive(!string.IsNullOrEmpty(leftText));
            _rightLabel.gameObject.SetActive(!string.IsNullOrEmpty(rightText));

            // Hide it on the next frame to allow the dynamic text positioning to apply
            _canvasGroup.alpha = 0f;
            gameObject.SetActive(true);

            StartCoroutine(CRShow(mousePosition));
        }

        IEnumerator CRShow(Vector2 mousePosition)
        {
            yield return new WaitForEndOfFrame();

            // On the left half of the screen x is offset 16 px to the right of the cursor; on the
            // right half it is shifted left by the scaled panel width plus 16 px. For example, on
            // a 1920-wide screen, cursor x 1500 and a 200-wide panel at scale 1 give x = 1500 −
            // 200 − 16 = 1284. Y is clamped between 0 and the screen height minus the scaled panel
            // height.
            RectTranform.position = new Vector2(
                    mousePosition.x + (mousePosition.x <= Screen.width * 0.5f ? _panelOffset : -RectTranform.rect.width * UIController.CanvasScaleFactor - _panelOffset), // either on the right, or flipped on the left if there's no space
                    Mathf.Clamp(mousePosition.y, 0, Screen.height - RectTranform.rect.height * UIController.CanvasScaleFactor));

            _canvasGroup.alpha = 1f;
        }

        public void Hide()
        {
            // The destroy makes Tooltip's reference compare equal to null, so its next show
            // creates a new panel.
            _canvasGroup.DOFade(0f, _fadeOutDuration).OnComplete(() => { Destroy(this.gameObject); });
        }

        /// <summary>Stops a fade-out still in progress and restores full opacity.</summary>
        public void CancelHiding()
        {
            // Killing the tween without completing it also skips the OnComplete destroy.
            DOTween.Kill(_canvasGroup);
            _canvasGroup.alpha = 1f;
        }
    }
}
