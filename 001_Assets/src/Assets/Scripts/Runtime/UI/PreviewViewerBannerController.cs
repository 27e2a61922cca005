/*
 * Drives the preview-limit banner that can expand into an upgrade popup. ShowBannerState and
 * ShowPopupState set _isBannerState, rewrite the texts, fade the background canvas group and move
 * the panel with a DOTween sequence. Hide resets the background and deactivates the object.
 * _isBannerState then decides whether a pointer click raises OnPreviewBannerClickedEvent and which
 * width a resize uses. The running tweens are kept in fields so that a new state change can kill
 * them before starting its own.
 */
using System;
using DG.Tweening;
using QuanoRen.Analytics;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace QuanoRen.UI
{
    public class PreviewViewerBannerController :  JigResizingPanel, IPointerClickHandler
    {
        #region Inspector
        /// <summary>
        /// In each pair, x becomes the y value of the pivot and of both anchors, and y is the
        /// anchored Y position the panel tweens to.
        /// </summary>
        [Header("Preview Viewer Gate Setup")]
        [Tooltip("We use this value to adjust the pivot and anchor Y valuepositions (x) before tweening the height (y)")]
        [SerializeField] private Vector2 _bannerYPivotAndPosition;
        [SerializeField] private Vector2 _popupYPivotAndPosition;

        [Header("Setup")]
        [SerializeField] private TextMeshProUGUI _headerText;
        [SerializeField] private GameObject _separatorImage;
        [SerializeField] private TextMeshProUGUI _popupText;
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private float _bannerWidth = 510f;
        [SerializeField] private float _popupWidth = 800f;
        [Header("Button Setup")] [SerializeField]
        private GameObject _buttonIcon;
        [SerializeField] private TextMeshProUGUI _buttonLabel;
        [SerializeField] private GameObject _buttonContainer;
        #endregion

        /// <summary>
        /// Event which supplies the current state of the banner, where true/banner = not showing popup and false/popup = showing popup. 
        /// </summary>
        public event Action<bool> OnPreviewBannerClickedEvent;
        
        /// <summary>
        /// Kept so that the next TweenToPosition can kill a movement that is still running.
        /// </summary>
        private Sequence _sequence;
        /// <summary>
        /// Kept so that ShowBackground can kill a fade that is still running. Killing it also drops
        /// any pending OnComplete, so an interrupted fade-in never re-enables interaction.
        /// </summary>
        private Tween _backgroundFade;
        /// <summary>
        /// Set only by ShowBannerState and ShowPopupState. It gates OnPointerClick and picks the
        /// width in OnResizeEvent.
        /// </summary>
        private bool _isBannerState;
        public void ShowBannerState()
        {
            _isBannerState = true;
            SetPopupState(false);
            ShowBackground(false);
            TweenToPosition(_bannerYPivotAndPosition, false);
        }
        
        public void ShowPopupState()
        {
            _isBannerState = false;
            SetPopupState(true);
            ShowBackground(true);
            TweenToPosition(_popupYPivotAndPosition, true);
            // Logged on every call, including repeated calls while the popup is already showing.
            JigAnalytics.LogViewerEventUpgradePopupShown();
        }

        private void ShowBackground(bool show)
        {
            // Killing the previous fade first stops two fades from fighting over the same alpha.
            _backgroundFade?.Kill();
            if (show)
            {
                // Interaction turns on only once the fade-in finishes, so the background cannot
                // take clicks while it is still transparent.
                _backgroundFade = _canvasGroup.DOFade(1.0f, 0.2f).OnComplete(() => SetCanvasGroupInteraction(true));
            }
            else
            {
                // Interaction turns off right away, before the fade-out runs, so clicks stop at
                // once.
                SetCanvasGroupInteraction(false);
                _backgroundFade = _canvasGroup.DOFade(0.0f, 0.2f);
            }
        }
        
        /// <summary>
        /// Resets the background instantly, with no tween, and is used when hiding.
        /// </summary>
        private void ResetCanvasGroupDefaultView()
        {
            _canvasGroup.alpha = 0.0f;
            SetCanvasGroupInteraction(false);
        }

        private void TweenToPosition(Vector2 yPivotAnchorPosition, bool bounce)
        {
            _sequence?.Kill();
            
            var rectTransform = transform as RectTransform;
            var originalPosition = rectTransform.localPosition;
            var pivot = rectTransform.pivot;
            // Pivot and both anchors share one y value, so the panel is pinned to that vertical
            // point of its parent.
            pivot.y = yPivotAnchorPosition.x;
            rectTransform.pivot = pivot;
            
            var rectTransformAnchorMax = rectTransform.anchorMax;
            rectTransformAnchorMax.y = yPivotAnchorPosition.x;
            rectTransform.anchorMax = rectTransformAnchorMax;
            
            var rectTransformAnchorMin = rectTransform.anchorMin;
            rectTransformAnchorMin.y = yPivotAnchorPosition.x;
            rectTransform.anchorMin = rectTransformAnchorMin;
            
            // Changing the anchors shifts where a given anchored position lands. Putting back the
            // local position saved earlier keeps the panel where it was on screen, so the tween
            // starts from its current place.
            rectTransform.localPosition = originalPosition;
            
            _sequence = DOTween.Sequence();
            // The bounce first goes to y = -40 over 0.2 s, then to the target over 0.2 s, for 0.4
            // s in all. Without bounce it goes straight to the target in 0.3 s. The snapping flag
            // rounds the values to whole pixels.
            if (bounce)
            {
                _sequence.Append(rectTransform.DOAnchorPos(new Vector2(0.0f, -40.0f), 0.2f, true));
                _sequence.Append(rectTransform.DOAnchorPos(new Vector2(0.0f, yPivotAnchorPosition.y), 0.2f, true));
            }
            else
            {
                _sequence.Append(rectTransform.DOAnchorPos(new Vector2(0.0f, yPivotAnchorPosition.y), 0.3f, true));
            }
        }

        private void SetPopupState(bool showPopup)
        {
            // The object is activated first so that a banner hidden by Hide becomes visible again
            // before its texts and tweens are applied.
            gameObject.SetActive(true);
            if (showPopup)
            {
                _headerText.text = "That's the end of the preview";
                if (GameManager.Instance.IsDesktop)
                {
                    _popupText.text = "If this is your Jig, upgrade your plan \nto unlock the rest of it.";
                    _buttonIcon.SetActive(true);
                    _buttonLabel.text = "See pricing";
                }
                else
                {
                    _popupText.text = "If this is your Jig, learn how to \nunlock the rest of it.";
                    _buttonIcon.SetActive(false);
                    _buttonLabel.text = "Learn more";
                }
            }
            else
            {
                // For example, a ViewJigStepMax of 3 gives "first 3 steps". A value of 1 or less
                // gives "first step".
                var jigStepCount =  DataManager.Instance.JigData.BrandingData.Subscription.ViewJigStepMax > 1 ? $"{DataManager.Instance.JigData.BrandingData.Subscription.ViewJigStepMax} steps" : "step";
                _headerText.text = $"On your current plan you can only view the first {jigStepCount} of this Jig.";
            }

            // The separator, body text and button container show only in the popup state. The
            // banner state shows the header alone.
            _separatorImage.SetActive(showPopup);
            _popupText.gameObject.SetActive(showPopup);
            _buttonContainer.SetActive(showPopup);
        }

        public void Hide()
        {
            // The background is cleared before the object is deactivated.
            ResetCanvasGroupDefaultView();
            gameObject.SetActive(false);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // The event is raised only in the popup state, so the value passed is always false.
            if (!_isBannerState)
                OnPreviewBannerClickedEvent?.Invoke(_isBannerState);
        }

        public void OnPreviewViewerButtonClicked()
        {
            // Opens the generic upgrade popup and then logs the upgrade click.
            UIController.Instance.MainCanvasController.GenericUpgradeDriverPopupController.Show(true, "");
            
            JigAnalytics.LogViewerEventPopupUpgradeClicked();
        }
        
        private void SetCanvasGroupInteraction(bool state)
        {
            _canvasGroup.interactable = state;
            _canvasGroup.blocksRaycasts = state;
        }

        protected override void OnResizeEvent(Vector2 size)
        {
            // Only the width is replaced, and the height passes through unchanged. With the
            // default widths, a size of (1920, 120) becomes (510, 120) in the banner state and
            // (800, 120) in the popup state.
            var newSize = new Vector2(_isBannerState ? _bannerWidth : _popupWidth, size.y);
            base.OnResizeEvent(newSize);
        }
    }
}
