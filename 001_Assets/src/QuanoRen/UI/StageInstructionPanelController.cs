/*
 * Controls the stage instruction text field. Edits are committed to the current stage only on
 * Enter or the touch keyboard's Done. Each commit stores control-character-free text on the stage
 * and pushes a history state. On mobile, selecting the field slides the panel up by a share of the
 * canvas height, and committing slides it back to the y position recorded in Awake. Each
 * StageChanged event flashes the border with the themed color, and in offline demos the sound
 * panel is hidden.
 */
using DG.Tweening;
using QuanoRen.Analytics;
using QuanoRen.Core;
using QuanoRen.Extensions;
using QuanoRen.UIToolkit;
using SVGImporter;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class StageInstructionPanelController : InterfaceElement, IStylableUI
    {
        private RectTransform _rect;
        public RectTransform Rect
        {
            get
            {
                // Lazily caches the RectTransform, so Rect can be used before or after Awake.
                if (_rect == null) _rect = GetComponent<RectTransform>();
                return _rect;
            }
        }

        [SerializeField] private RectTransform _deltaSizeRect;
        public RectTransform DeltaSizeRect => _deltaSizeRect;

        [SerializeField] private TMP_InputField _inputField;
        public TMP_InputField InputField => _inputField;

        [SerializeField] private SVGImage _borderImage;
        [SerializeField] private Color _normalBorderColor;
        [SerializeField] private Color _flashBorderColor;
        
        private float _initialYPos;
        private void Awake()
        {
            // The resting y position. MoveInputFieldDown always tweens back to this value.
            _initialYPos = Rect.anchoredPosition.y;
        }

        private TouchScreenKeyboard _keyboard;
        private bool _keyboardSlidingDown;
        [SerializeField] private TextMeshProUGUI _inputText;
        [SerializeField] private TextMeshProUGUI _inputPlaceHolderText;
        
        [Header("Scrollbar for manual hidding")] 
        [SerializeField] private Scrollbar _scrollbar;
        
        [Header("Sound panel")]
        [SerializeField] private SoundPanelController _soundPanel;

        private void Start()
        {
            if (JigSingleton<ServerManager>.Instance.IsOfflineDemo)
            {
                _soundPanel.gameObject.SetActive(false);
            }

            // onEndEdit also fires when focus is lost. The check lets only an Enter key or a
            // finished touch keyboard commit the text.
            _inputField.onEndEdit.AddListener((val) => {
                //We need this to register the non send mobile "go" key 
                if (Input.GetKeyDown(KeyCode.Return) 
                    ||  
                    Input.GetKeyDown(KeyCode.KeypadEnter) 
                    || 
                    _keyboard != null && _keyboard.status == TouchScreenKeyboard.Status.Done)
                {
                    OnEndEdit();
                }
            });
        }

        void MoveInputFieldUp()
        {
            var canvasHeight = JigSingleton<UIController>.Instance.MainCanvasController.GetComponent<RectTransform>().sizeDelta.y;
            // The target y is a fraction of the canvas height. For example, a canvas 1920 high
            // with KeyboardHeightPercent 0.4 slides the panel to 768 over 0.2 s.
            Rect.DOAnchorPosY(canvasHeight * JigSingleton<GameManager>.Instance.KeyboardHeightPercent,
                0.2f);
        }

        private void MoveInputFieldDown()
        {
            // While the 0.3 s slide is running, repeat calls are ignored. The flag clears in
            // OnComplete.
            if (_keyboardSlidingDown)
            {
                return;
            }
            _keyboardSlidingDown = true;
            
            Rect
                .DOAnchorPosY(_initialYPos, 0.3f)
                .OnComplete(() =>
                {
                    _keyboardSlidingDown = false;
                });
            
            // Unselect the input so it doesn't go up again when more text is written
            if (!EventSystem.current.alreadySelecting)
            {
                BaseEventData
                    resetEvent = new BaseEventData(EventSystem.current);

                // set the value
                resetEvent.selectedObject = null;
            }
        }

        public void ApplyTheme(JigUIStyle theme)
        {
          // Theming changes only the flash color; the normal border color stays as serialized.
          _flashBorderColor = theme.GetColor(StyleColor.Color1);    
        }

        public void OnInputFieldSelected()
        {
            if (JigSingleton<GameManager>.Instance.IsMobile && _inputField.IsInteractable())
            {
                MoveInputFieldUp();
            }
        }

        public void OnInputFieldValueChanged()
        {
            if (_scrollbar != null) {
                // The scrollbar is shown only when the content overflows, since a handle size
                // below 1 means not all text fits.
                _scrollbar.gameObject.SetActive(_scrollbar.size < 1f);
            }

            if (_inputField.touchScreenKeyboard != null)
            {
                // Keeps the last touch keyboard so the onEndEdit filter can read its Done status.
                _keyboard = _inputField.touchScreenKeyboard;
            }
        }

        public void OnEndEdit()
        {
            if (JigSingleton<StageManager>.Instance == null ||
                JigSingleton<StageManager>.Instance.CurrentStage == null)
            {
                return;
            }

            JigAnalytics.LogStepInstructionsChanged();
            // This saved text is what StageInstructions holds for the sound panel's AI button
            // check.
            JigSingleton<StageManager>.Instance.CurrentStage.StageInstructions = StringExtensions.RemoveControlCharactersForJson(_inputField.text);
            JigSingleton<HistoryManager>.Instance.PushStateToHistory();
            
            if (JigSingleton<GameManager>.Instance.IsMobile)
            {
                MoveInputFieldDown();
            }
        }
        
        
        private void OnEnable()
        {
            EventManager.StartListening(Events.StageChanged, OnStageChanged);
        }
        
        protected override void OnDisable()
        {
            base.OnDisable();
            EventManager.StopListening(Events.StageChanged, OnStageChanged);
        }
        
        private void OnStageChanged(object target, object stageIndex)
        {
            // Kills running tweens on the border first, so quick stage changes restart the flash
            // instead of stacking it. The flash fades to the flash color over 0.3 s, then back to
            // the normal color over 0.3 s.
            DOTween.Kill(_borderImage);
            _borderImage.DOColor(_flashBorderColor, 0.3f).OnComplete(() =>
            {
                _borderImage.DOColor(_normalBorderColor, 0.3f);
            });
        }
    }
}
