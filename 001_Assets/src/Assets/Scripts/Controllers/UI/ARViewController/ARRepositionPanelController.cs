/*
 * Runs an AR repositioning panel in which a toggle button spreads four direction buttons into a
 * cross around a reposition button, and those buttons move the jig through ARManager.MoveJig. Show
 * and Hide lay the buttons out or collapse them, either with DOTween tweens or at once. Both flip
 * IsOn and raise OnShowStateUpdateEvent with the new state and whether a transition ran. Each
 * direction button's down handler moves the jig once and arms hold-to-repeat state that Update
 * reads, and the matching up handler disarms it. The reposition button opens the panel, or starts
 * repositioning when the panel is already open or a tutorial is running.
 */
using System;
using DG.Tweening;
using UnityEngine;

namespace QuanoRen.UI
{
    public class ARRepositionPanelController : MonoBehaviour
    {
        [SerializeField] private float _transitionDuration = .3f;
        [SerializeField] private int _buttonSpacing = 15;
        /// <summary>
        /// Seconds a direction button must stay held before repeated moves begin.
        /// </summary>
        [SerializeField] private float _directionPressedDelay = 1f;
        /// <summary>
        /// Once repeating, one MoveJig call happens every this many frames, so the repeat rate
        /// follows frame rate; at 60 fps and 5 frames that is 12 moves per second.
        /// </summary>
        [SerializeField] private int _moveFramesDelay = 5;

        [SerializeField] private CanvasGroup _mainCanvasGroup;
        [SerializeField] private CanvasGroup _buttonsCanvasGroup;

        [SerializeField] private RectTransform _upButtonRect;
        [SerializeField] private RectTransform _rightButtonRect;
        [SerializeField] private RectTransform _downButtonRect;
        [SerializeField] private RectTransform _leftButtonRect;
        [SerializeField] private RectTransform _repositionButtonRect;
        [SerializeField] private RectTransform _hideButtonImageRect;

        /// <summary>
        /// Cached lazily by the Rect getter.
        /// </summary>
        private RectTransform _rect;
        /// <summary>
        /// Hold-to-repeat state: the direction handlers write it and Update reads it.
        /// </summary>
        private int _elapsedFrames;
        private float _directionPressedTimer;
        private bool _isDirectionButtonPressed;
        private Vector3 _direction;

        /// <summary>
        /// Arguments are (panel now shown, transition animated).
        /// </summary>
        public event Action<bool, bool> OnShowStateUpdateEvent;

        public RectTransform Rect
        {
            get
            {
                if (_rect == null)
                {
                    _rect = GetComponent<RectTransform>();
                }
                return _rect;
            }
        }

        public bool IsOn { get; private set; }

        /// <summary>
        /// Covers the whole panel through the main canvas group, separately from the buttons group
        /// that Show and Hide toggle.
        /// </summary>
        public bool Interactable
        {
            set => _mainCanvasGroup.interactable = value;
            get => _mainCanvasGroup.interactable;
        }

        /// <summary>
        /// Repeats only while the panel is open. _elapsedFrames is not reset on press, so the first
        /// repeat after the delay can arrive in fewer than _moveFramesDelay frames if a count was
        /// left over from an earlier hold.
        /// </summary>
        private void Update()
        {
            if (!IsOn) return;

            if (_isDirectionButtonPressed)
            {
                _directionPressedTimer += Time.deltaTime;
                // The timer keeps growing while held, so after the delay every frame advances the
                // frame counter.
                if (_directionPressedTimer >= _directionPressedDelay)
                {
                    _elapsedFrames++;
                    if (_elapsedFrames >= _moveFramesDelay)
                    {
                        _elapsedFrames = 0;
                        JigSingleton<ARManager>.Instance.MoveJig(_direction);
                    }
                }
            }
        }

        public void Show(bool doTransition = true)
        {
            if (IsOn) return;

            IsOn = true;
            // Example: a right button 80 wide with spacing 15 gives an extent of 95. The
            // reposition button then sits at x -190, right at -95, left at -285, up at (-190, 95)
            // and down at (-190, -95), which makes a cross centred on the reposition button.
            float buttonExtent = _rightButtonRect.sizeDelta.x + _buttonSpacing;
            float repositionButtonPositionX = -buttonExtent * 2f;

            if (doTransition)
            {
                // Stops any running Hide tweens on the same targets so the two sets of tweens do
                // not fight over position or alpha.
                DOTween.Kill(_buttonsCanvasGroup);
                DOTween.Kill(_repositionButtonRect);
                DOTween.Kill(_rightButtonRect);
                DOTween.Kill(_leftButtonRect);
                DOTween.Kill(_upButtonRect);
                DOTween.Kill(_downButtonRect);

                // Buttons become pressable only after the fade-in completes.
                _buttonsCanvasGroup.DOFade(1, _transitionDuration)
                    .OnComplete(() => _buttonsCanvasGroup.interactable = true);
                _repositionButtonRect.DOAnchorPosX(repositionButtonPositionX, _transitionDuration);
                _rightButtonRect.DOAnchorPosX(repositionButtonPositionX + buttonExtent, _transitionDuration);
                _leftButtonRect.DOAnchorPosX(repositionButtonPositionX - buttonExtent, _transitionDuration);
                _upButtonRect.DOAnchorPos(new Vector2(repositionButtonPositionX, buttonExtent), _transitionDuration);
                _downButtonRect.DOAnchorPos(new Vector2(repositionButtonPositionX, -buttonExtent), _transitionDuration);
                _hideButtonImageRect.DORotate(new Vector3(0, 0, 180), _transitionDuration);
            }
            else
            {
                _buttonsCanvasGroup.alpha = 1;
                _buttonsCanvasGroup.interactable = true;
                // Right and left reuse the reposition button's y, which was just written
                // unchanged, so the three stay on one row.
                _repositionButtonRect.anchoredPosition = new Vector2(repositionButtonPositionX, _repositionButtonRect.anchoredPosition.y);
                _rightButtonRect.anchoredPosition = new Vector2(repositionButtonPositionX + buttonExtent, _repositionButtonRect.anchoredPosition.y);
                _leftButtonRect.anchoredPosition = new Vector2(repositionButtonPositionX - buttonExtent, _repositionButtonRect.anchoredPosition.y);
                _upButtonRect.anchoredPosition = new Vector2(repositionButtonPositionX, buttonExtent);
                _downButtonRect.anchoredPosition = new Vector2(repositionButtonPositionX, -buttonExtent);
            }

            // Raised after the state change, on both the animated and the instant path.
            OnShowStateUpdateEvent?.Invoke(true, doTransition);
        }

        public void Hide(bool doTransition = true)
        {
            if (!IsOn) return;

            IsOn = false;
            if (doTransition)
            {
                DOTween.Kill(_buttonsCanvasGroup);
                DOTween.Kill(_repositionButtonRect);
                DOTween.Kill(_rightButtonRect);
                DOTween.Kill(_leftButtonRect);
                DOTween.Kill(_upButtonRect);
                DOTween.Kill(_downButtonRect);

                // Interaction is turned off before the fade starts, so the buttons cannot be
                // pressed while collapsing.
                _buttonsCanvasGroup.interactable = false;
                _buttonsCanvasGroup.DOFade(0, _transitionDuration);
                // Horizontal tweens keep each button's y. Up and down return fully to (0, 0),
                // stacking every button on the panel's anchor.
                _repositionButtonRect.DOAnchorPosX(0, _transitionDuration);
                _rightButtonRect.DOAnchorPosX(0, _transitionDuration);
                _leftButtonRect.DOAnchorPosX(0, _transitionDuration);
                _upButtonRect.DOAnchorPos(new Vector2(0, 0), _transitionDuration);
                _downButtonRect.DOAnchorPos(new Vector2(0, 0), _transitionDuration);
                _hideButtonImageRect.DORotate(new Vector3(0, 0, 0), _transitionDuration);
            }
            else
            {
                _buttonsCanvasGroup.interactable = false;
                _buttonsCanvasGroup.alpha = 0;
                _repositionButtonRect.anchoredPosition = new Vector2(0, 0);
                _rightButtonRect.anchoredPosition = new Vector2(0, 0);
                _leftButtonRect.anchoredPosition = new Vector2(0, 0);
                _upButtonRect.anchoredPosition = new Vector2(0, 0);
                _downButtonRect.anchoredPosition = new Vector2(0, 0);
            }

            OnShowStateUpdateEvent?.Invoke(false, doTransition);
        }

        /// <summary>
        /// Fades the whole panel, killing the previous main-group tween so repeated calls do not
        /// overlap. IsOn and interactability are left unchanged.
        /// </summary>
        public void Fade(float value, float duration)
        {
            DOTween.Kill(_mainCanvasGroup);
            _mainCanvasGroup.DOFade(value, duration);
        }

        // -- Button events
        public void OnUpDirectionButtonDown()
        {
            // Directions lie on the X/Z plane: up is +Z, down -Z, left -X, right +X. The press
            // moves the jig once immediately, and the timer reset restarts the hold delay.
            _direction = new Vector3(0, 0, 1);
            JigSingleton<ARManager>.Instance.MoveJig(_direction);
            _isDirectionButtonPressed = true;
            _directionPressedTimer = 0;
        }

        public void OnUpDirectionButtonUp()
        {
            // Release stops repeats, and the timer is cleared on the next press.
            _isDirectionButtonPressed = false;
        }

        public void OnDownDirectionButtonDown()
        {
            _direction = new Vector3(0, 0, -1);
            JigSingleton<ARManager>.Instance.MoveJig(_direction);
            _isDirectionButtonPressed = true;
            _directionPressedTimer = 0;
        }

        public void OnDownDirectionButtonUp()
        {
            _isDirectionButtonPressed = false;
        }

        public void OnLeftDirectionButtonDown()
        {
            _direction = new Vector3(-1, 0, 0);
            JigSingleton<ARManager>.Instance.MoveJig(_direction);
            _isDirectionButtonPressed = true;
            _directionPressedTimer = 0;
        }

        public void OnLeftDirectionButtonUp()
        {
            _isDirectionButtonPressed = false;
        }

        public void OnRightDirectionButtonDown()
        {
            _direction = new Vector3(1, 0, 0);
            JigSingleton<ARManager>.Instance.MoveJig(_direction);
            _isDirectionButtonPressed = true;
            _directionPressedTimer = 0;
        }

        public void OnRightDirectionButtonUp()
        {
            _isDirectionButtonPressed = false;
        }

        public void OnHideButtonClicked()
        {
            Hide();
            // After the panel closes, the active jig canvas fades back to full opacity over the
            // same duration as the panel transition.
            JigSingleton<UIController>.Instance.MainCanvasController.ARUIPanelController.FadeActiveJigCanvas(1f, _transitionDuration);
        }

        public void OnRepositionButtonClicked()
        {
            // During a tutorial, one press goes straight to repositioning even while the panel is
            // closed. Otherwise the first press opens the panel and a press while it is open
            // repositions.
            if (JigSingleton<UIController>.Instance.TutoController.IsTutorial || IsOn)
            {
                // Repositioning starts only in AR viewing mode, but the hints below are hidden in
                // every mode.
                if (JigSingleton<ARManager>.Instance.CurrentMode == ARManager.ViewingMode.AR)
                {
                    JigSingleton<ARManager>.Instance.StartRepositionJig(ARManager.ViewingMode.AR);
                }
                // The hint manager may be absent, so it is checked before its hints are hidden.
                if (JigSingleton<HintManager>.Instance != null)
                {
                    JigSingleton<HintManager>.Instance.Hide("reposition", true);
                    JigSingleton<HintManager>.Instance.Hide("videoRecording", false);
                    JigSingleton<HintManager>.Instance.Hide("present", false);
                }
            }
            else
            {
                Show();
            }
        }
    }
}
