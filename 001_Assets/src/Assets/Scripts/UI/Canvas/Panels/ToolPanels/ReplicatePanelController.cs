/*
 * Shows a set of stage buttons that fan out around this panel, either in an arc or in a column
 * beside the toolbar, and uses them to push chosen element properties from the current stage to
 * other stages, or to copy and paste properties between elements. Show turns the property toggles
 * into independent multi-select toggles, locks some toolbar buttons and starts the button
 * animation, whose callback shows a hint; Hide undoes each of these steps. Each stage button
 * builds a list of target stages and passes it to Replicate, which spreads the chosen properties
 * and then closes the panel. Stage and selection events keep the buttons up to date while the
 * component is enabled.
 */
using QuanoRen.Analytics;
using DG.Tweening;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using QuanoRen.Managers;
    

namespace QuanoRen.UI
{    
    [RequireComponent(typeof(RectTransform))]
    public class ReplicatePanelController : MonoBehaviour
    {
        /// <summary>
        /// Total arc in degrees that the flower layout spreads the buttons over; 180 gives a half
        /// circle centred straight above the panel.
        /// </summary>
        [SerializeField] private float _overtureAngle = 180f;
        /// <summary>
        /// Set by SetButtonSize, but AnimateButtons also receives it as the distance argument: the
        /// radius of the arc, or the horizontal offset of the column in linear mode.
        /// </summary>
        private float _buttonSize = 120f;
        /// <summary>
        /// Vertical gap between neighbouring buttons in the linear column.
        /// </summary>
        private float _minButtonSpacing = 20f;
        public enum DisplayMode
        {
            Flower,
            Linear,
        }
        /// <summary>
        /// Read on every Show and RefreshButtons call to pick the layout; OnSelectionChanged only
        /// re-lays out the buttons when this is Linear.
        /// </summary>
        public DisplayMode CurrentDisplayMode;
        private bool _isOn;
        /// <summary>
        /// Side of the screen the panel was on when the hint target was last set, so LateUpdate
        /// only retargets when the panel crosses the middle.
        /// </summary>
        private bool _lastPanelIsLeft;

        /// <summary>
        /// Set by Show or SetMode; it picks the hint key and the Import or Replicate path in
        /// Replicate, and it turns off copy and paste outside Replicate mode.
        /// </summary>
        private FlowerMode _currentMode;

        private RectTransform _rectTransform;

        /// <summary>
        /// Index roles follow SetButtonInteractability: 0 and 1 need a following stage, 2 needs
        /// more than one stage, 3 and 4 need a previous stage; the hint points at 0 or 4.
        /// </summary>
        [SerializeField] private Button[] _replicateButtons;
        [SerializeField] private Button _backgroundButton;
        /// <summary>
        /// Indexed by property as in ReplicateCurrentToolOnStages: 0 Position, 1 Rotation, 2 Scale,
        /// 3 Label, 4 Color, 5 Hidden, 6 Spin, 7 TextBox. Hide leaves index 5 outside the toggle
        /// group.
        /// </summary>
        [SerializeField] private SimpleToggleV2[] _replicableToolButtons;
        [SerializeField] private ToggleGroup _replicableButtonsGroup;
        [SerializeField] private SimpleToggleV2 _deleteButton;
        [SerializeField] private SimpleToggleV2 _duplicateButton;       // Needed to undo visual effects that it will have
        [SerializeField] private Button _copyButton;
        [SerializeField] private Button _pasteButton;
        /// <summary>
        /// These three transitions are switched one way by SetupForReplication and back by Hide.
        /// </summary>
        [SerializeField] private ToggleStateTransition _hideToggleBackgroundTransition;
        [SerializeField] private ToggleStyleColorTransition _hideToggleIconColorTransition;
        [SerializeField] private ToggleSVGTransition _hideToggleIconSpriteTransition;
        public bool IsOn => _isOn;

        /// <summary>
        /// Awake reparents the background button, so UIController and its main canvas must already
        /// exist at this point.
        /// </summary>
        private void Awake()
        {
            _rectTransform = gameObject.GetComponent<RectTransform>();

            InitBackgroundButton();
        }

        /// <summary>
        /// Runs only while the panel is open. Example: with a 1920 px wide screen and the panel at
        /// x 900, the panel counts as left, so the hint moves to replicate button 0.
        /// </summary>
        private void LateUpdate()
        {
            if (!_isOn || JigSingleton<HintManager>.Instance == null)
            {
                return;
            }
            bool isOnLeft = _rectTransform.position.x < Screen.width * 0.5f;
            if (isOnLeft == _lastPanelIsLeft)
            {
                return;
            }
            _lastPanelIsLeft = isOnLeft;
            UpdateHintTarget();
        }

        private void InitBackgroundButton()
        {
            //Put the background button on the main canvas
            _backgroundButton.transform.SetParent(JigSingleton<UIController>.Instance.MainCanvasController.transform);
            // Stretching the anchors to the full parent with zero offsets makes the background
            // cover the whole main canvas.
            RectTransform _backgroundButtonRectTransform = _backgroundButton.GetComponent<RectTransform>();
            _backgroundButtonRectTransform.anchorMin = Vector2.zero;
            _backgroundButtonRectTransform.anchorMax = Vector2.one;
            _backgroundButtonRectTransform.offsetMin = Vector2.zero;
            _backgroundButtonRectTransform.offsetMax = Vector2.zero;
            // The background stays hidden until Show activates it.
            _backgroundButton.gameObject.SetActive(false);
        }

        /// <summary>
        /// Import mode only spreads the Hidden state, so every property toggle is locked. Show sets
        /// _isOn before calling this, so SetButtonInteractability does not return early.
        /// </summary>
        public void SetupForImport()
        {
            foreach (var b in _replicableToolButtons)
            {
                b.interactable = false;
            }
            SetButtonInteractability();
            JigSingleton<UIController>.Instance.MainCanvasController.AdvicePanelController.Show("Also add to other steps?", null);
        }
        public void SetupForReplication()
        {
            _hideToggleBackgroundTransition.enabled = true;
            _hideToggleIconColorTransition.enabled = true;
            _hideToggleIconSpriteTransition.enabled = false;
            JigSingleton<UIController>.Instance.MainCanvasController.AdvicePanelController.Show("Select one or more attributes to replicate");
        }

        /// <summary>
        /// Resizes every Button under this object, copy and paste included, and the stored size
        /// also changes the layout distance for the next animation.
        /// </summary>
        public void SetButtonSize(float size)
        {
            _buttonSize = size;
            Button[] buttons = GetComponentsInChildren<Button>();
            foreach (Button button in buttons)
            {
                button.GetComponent<RectTransform>().sizeDelta = new Vector2(size, size);
            }
        }
        
        public void SetMode(FlowerMode mode)
        {
            _currentMode = mode;
        }

        /// <summary>
        /// Points the hint at the outer button on the panel's screen side and records that side so
        /// LateUpdate does not retarget it again.
        /// </summary>
        private void UpdateHintTarget()
        {
            if (JigSingleton<HintManager>.Instance == null)
            {
                return;
            }
            bool isOnLeft = _rectTransform.position.x < Screen.width * 0.5f;
            _lastPanelIsLeft = isOnLeft;
            Button targetButton = isOnLeft ? _replicateButtons[0] : _replicateButtons[4];
            string key = _currentMode == FlowerMode.Import ? "import" : "replication";
            JigSingleton<HintManager>.Instance.SetTarget(key, targetButton.gameObject);
        }

        private void ShowHint()
        {
            //Had to wait until the buttons are animate before the hint can show
            if (!_isOn)
            {
                // Skipping here covers a Hide that happens before the animation callback fires.
                return;
            }
            if (JigSingleton<HintManager>.Instance != null )
            {
                UpdateHintTarget();
                if (_currentMode == FlowerMode.Import)
                {
                    JigSingleton<HintManager>.Instance.Show("import");
                }
                else
                {
                    JigSingleton<HintManager>.Instance.Show("replication");
                }
            }
        }

        /// <summary>
        /// A second call while the panel is open is ignored. The mode is stored before
        /// SetupForImport runs so the button checks see Import.
        /// </summary>
        public void Show(FlowerMode mode = FlowerMode.Replicate)
        {
            if (_isOn)
            {
                return;
            }
            _isOn = true;
            _currentMode = mode;
            //Basically force multiple selection
            foreach (var t in _replicableToolButtons) {
                // Taking each toggle out of the group and clearing its group reference lets
                // several properties be on at once; Hide puts them back.
                _replicableButtonsGroup.UnregisterToggle(t);
                t.group = null;
            }
            // The Hidden toggle at index 5 is never re-added to the group, so it is cleared here
            // on its own.
            _replicableToolButtons[5].SetIsOnWithoutNotify(false);
            JigSingleton<UIController>.Instance.MainCanvasController.ToolBarController.TurnOffAllTools();
            JigSingleton<UIController>.Instance.MainCanvasController.ToolBarController.MultiSelectButton.interactable = false;
            JigSingleton<UIController>.Instance.MainCanvasController.ToolBarController.GroupStateButton.interactable = false;
            _copyButton.interactable = true;
            _duplicateButton.interactable = false;
            // Each button tweens for 0.15 s, with 0.03 s between starts; ShowHint runs once the
            // last one has started.
            StartCoroutine(AnimateButtons(1f, _buttonSize, 0.15f, _overtureAngle, 0.03f, ShowHint, CurrentDisplayMode));
            _backgroundButton.gameObject.SetActive(true);
            if(_currentMode == FlowerMode.Import)
            {
                SetupForImport();
            }
            else
            {
                SetupForReplication();
            }
        }

        /// <summary>
        /// reselectElements decides whether the current selection is selected again, or only the
        /// toolbar layout is refreshed.
        /// </summary>
        public void Hide(bool reselectElements=true)
        {
            if (!_isOn)
            {
                return;
            }

            if (JigSingleton<HintManager>.Instance)
            {
                JigSingleton<HintManager>.Instance.Hide("import");
                JigSingleton<HintManager>.Instance.Hide("replication");
            }

            // Every child button shrinks to zero and slides back to the anchor origin. These
            // tweens are not awaited.
            foreach (var t in GetComponentsInChildren<Button>())
            {
                t.transform.DOScale(0f, 0.1f);
                t.GetComponent<RectTransform>().DOAnchorPos(new(0f, 0f), 0.15f);
            }
            _backgroundButton.gameObject.SetActive(false);
            if (JigSingleton<UIController>.Instance)
            {
                JigSingleton<UIController>.Instance.MainCanvasController.AdvicePanelController.Hide();
                JigSingleton<UIController>.Instance.MainCanvasController.ToolBarController.MultiSelectButton.interactable = true;
                JigSingleton<UIController>.Instance.MainCanvasController.ToolBarController.SetGroupStateButton();
            }
            _isOn = false;
            // Every toggle is switched off; all except the Hidden toggle rejoin the group so
            // single selection works again outside the panel.
            for (int i = 0; i < _replicableToolButtons.Length; i++)
            {
                _replicableToolButtons[i].SetIsOnWithoutNotify(false);
                if (i == 5)
                {
                    continue;
                }
                _replicableButtonsGroup.RegisterToggle(_replicableToolButtons[i]);
                _replicableToolButtons[i].group = _replicableButtonsGroup;
            }
            _hideToggleBackgroundTransition.enabled = false;
            _hideToggleIconColorTransition.enabled = false;
            _hideToggleIconSpriteTransition.enabled = true;
            _duplicateButton.interactable = true;
            if (JigSingleton<SelectionManager>.Instance.IsSomethingSelected)
            {
                if (reselectElements)
                {
                    JigSingleton<SelectionManager>.Instance.SelectElements(
                        JigSingleton<SelectionManager>.Instance.SelectedElements,
                        true,
                        true,
                        true);
                }
                else
                {
                    JigSingleton<UIController>.Instance.MainCanvasController.ToolBarController.SetLayout();
                }
            }
            // With switch-off disallowed, the group no longer lets its last active toggle be
            // turned off.
            _replicableButtonsGroup.allowSwitchOff = false;
        }
        /// <summary>
        /// Opening goes through the toolbar's ShowFlower rather than calling Show directly.
        /// </summary>
        public void Toggle()
        {
            if (_isOn)
            {
                Hide();
                return;
            }
            JigSingleton<UIController>.Instance.MainCanvasController.ToolBarController.ShowFlower(FlowerMode.Replicate);
        }
        
        public void RefreshButtons()
        {
            StartCoroutine(AnimateButtons(1f, _buttonSize, 0.15f, _overtureAngle, 0.03f, ShowHint, CurrentDisplayMode));
        }

        /// <summary>
        /// Buttons are gathered first and then positioned one frame later; each one starts its
        /// scale and move tweens after the previous one, beginning with the last index.
        /// </summary>
        IEnumerator AnimateButtons(float targetSize, float distance, float duration = 0.3f, float angle = 180f, float delay = 0.05f, Action callback = null, DisplayMode _displayMode= DisplayMode.Flower)
        {
            Button[] buttons = GetComponentsInChildren<Button>();
            yield return new WaitForEndOfFrame();
            if(_displayMode == DisplayMode.Flower)
            {
                //Anticlockwise starting at the bottom left
                for (int i=buttons.Length-1; i >= 0; i--)
                {
                    buttons[i].transform.DOScale(targetSize, duration);
                    // Angle for button i is angle/(n-1)*i + 90 - angle/2. With 5 buttons and 180°:
                    // i=0 gets 0° (right), i=2 gets 90° (up), i=4 gets 180° (left).
                    buttons[i].GetComponent<RectTransform>().DOAnchorPos(PointOnCircle(distance, angle / (buttons.Length - 1) * i + 90 - angle / 2f, _rectTransform.anchoredPosition), duration);
                    yield return new WaitForSeconds(delay);
                }
            }
            else
            {
                // The column is centred on the toolbar's free space between the group-state and
                // multi-select buttons; hidden buttons count as height 0.
                var toobarController = JigSingleton<UIController>.Instance.MainCanvasController.ToolBarController;
                float toolbarRectHeight = toobarController.Rect.rect.height;
                float groupStateRectHeight =    toobarController.GroupStateButton.gameObject.activeSelf ? ((RectTransform)toobarController.GroupStateButton.transform).rect.height : 0f;
                float multiSelectRectHeight =   toobarController.MultiSelectButton.gameObject.activeSelf ? ((RectTransform)toobarController.MultiSelectButton.transform).rect.height : 0f;
                float freeSpace = (toolbarRectHeight - groupStateRectHeight - multiSelectRectHeight);
                float middleGap = groupStateRectHeight + freeSpace /2f;
                float buttonHeight = buttons[0].GetComponent<RectTransform>().rect.height;
                float buttonsHeight = buttons.Length * buttonHeight + (buttons.Length - 1) * _minButtonSpacing;
                // Example: toolbar 600, both buttons 80 high, giving free space 440 and middleGap
                // 300; five buttons 100 high with 20 spacing are 580 tall, so verticalOffset is
                // 10.
                float verticalOffset = middleGap - buttonsHeight / 2f;
                for (int i = buttons.Length - 1; i >= 0; i--)
                {
                    buttons[i].transform.DOScale(targetSize, duration);
                    // x sits distance + 15 left of the panel; the last button is placed
                    // verticalOffset below the panel, and each lower index goes one button height
                    // plus spacing further down.
                    buttons[i].GetComponent<RectTransform>().DOAnchorPos(new Vector2(_rectTransform.anchoredPosition.x - distance - 15f, 
                        _rectTransform.anchoredPosition.y - verticalOffset - (buttonHeight+ _minButtonSpacing)*(buttons.Length - 1 - i)),                             
                        duration);
                    yield return new WaitForSeconds(delay);
                }
            }
            // Called after the last delay, while the final tweens may still be running.
            callback?.Invoke();
        }
        /// <summary>
        /// Converts degrees to radians; 0° points right of origin and 90° points above it.
        /// </summary>
        Vector2 PointOnCircle(float radius, float angleInDegrees, Vector2 origin)
        {
            return new Vector2(radius * Mathf.Cos(angleInDegrees * Mathf.PI / 180) + origin.x, radius * Mathf.Sin(angleInDegrees * Mathf.PI / 180) + origin.y);
        }

        /// <summary>
        /// Copies from the single selected element; SetButtonInteractability only enables this
        /// button when exactly one element is selected.
        /// </summary>
        public void OnCopyButtonClicked()
        {
            JigSingleton<ElementManager>.Instance.CopyElementProperties(JigSingleton<SelectionManager>.Instance.SelectedElement.JigElement(), true);
            _pasteButton.interactable = (true);
            Hide();
            JigAnalytics.LogCopyButtonClicked("Replicate panel");
        }

        /// <summary>
        /// Toggles are passed in the order 0 to 4, then 6, 7 and finally 5 (Hidden). The panel
        /// stays open when nothing is pasted.
        /// </summary>
        public void OnPasteButtonClicked()
        {
            bool elementPasted = JigSingleton<ElementManager>.Instance.PasteElementProperties(
                _replicableToolButtons[0].isOn, 
                _replicableToolButtons[1].isOn, 
                _replicableToolButtons[2].isOn,
                _replicableToolButtons[3].isOn,
                _replicableToolButtons[4].isOn,
                _replicableToolButtons[6].isOn,
                _replicableToolButtons[7].isOn,
                _replicableToolButtons[5].isOn);
            if (elementPasted)
            {
                Hide();
            }
            JigAnalytics.LogPasteButtonClicked("Replicate panel");
        }

        /// <summary>
        /// The five stage handlers only build a target list; Replicate closes the panel without
        /// changes when that list is null or empty.
        /// </summary>
        public void OnAllBeforeButtonClicked()
        {
            var targetStages = JigSingleton<StageManager>.Instance.PreviousStages;
            Replicate(targetStages);
            JigSingleton<UIController>.Instance.MainCanvasController.NotificationPanelController.Push($"Applied to all\nprevious steps!", true);
        }

        public void OnOneBeforeButtonClicked()
        {
            var targetStages = new List<StageData>() { JigSingleton<StageManager>.Instance.PreviousStage };
            Replicate(targetStages);
            JigSingleton<UIController>.Instance.MainCanvasController.NotificationPanelController.Push($"Applied to\nprevious step!", true);
        }

        public void OnAllButtonClicked()
        {
            var targetStages = JigSingleton<StageManager>.Instance.AllStagesExceptCurrent;

            Replicate(targetStages);
            JigSingleton<UIController>.Instance.MainCanvasController.NotificationPanelController.Push($"Applied to\nall steps!", true);
        }

        public void OnOneAfterButtonClicked()
        {
            List<StageData> targetStages = new() { JigSingleton<StageManager>.Instance.FollowingStage };
            Replicate(targetStages);
            JigSingleton<UIController>.Instance.MainCanvasController.NotificationPanelController.Push($"Applied to\nnext step!", true);
        }

        public void OnAllAfterButtonClicked()
        {
            List<StageData> targetStages = JigSingleton<StageManager>.Instance.FollowingStages;
            Replicate(targetStages);
            JigSingleton<UIController>.Instance.MainCanvasController.NotificationPanelController.Push($"Applied to all\nfollowing steps!", true);
        }

        /// <summary>
        /// Import mode spreads only the Hidden state of the selected imported elements; Replicate
        /// mode spreads each property that is toggled on.
        /// </summary>
        void Replicate(List<StageData> targetStages)
        {
            if (targetStages == null || !targetStages.Any())
            {
                Hide();
                return;
            }

            if (_currentMode == FlowerMode.Import)
            {
                // Only selected elements that report IsInnerParent are spread.
                List<GameObject> importedElements = JigSingleton<SelectionManager>.Instance.SelectedElements
                    .Where(x => x.IsInnerParent())
                    .ToList();
                JigSingleton<ToolManager>.Instance.SpreadProperty(ToolManager.ElementProperty.Hidden, targetStages, importedElements);
            }
            else
            {
                ReplicateCurrentToolOnStages(targetStages);
            }
            Hide();
            // History is cleared after every replication, then the affected stage tiles get a
            // punch animation.
            JigSingleton<HistoryManager>.Instance.ClearHistory();
            JigSingleton<UIController>.Instance.MainCanvasController.StageRibbonPanelController.DoPunchScaleOnTiles(JigSingleton<StageManager>.Instance.CurrentStageIndex, targetStages);
        }
        /// <summary>
        /// Each active toggle starts its own SpreadProperty call, in index order.
        /// </summary>
        void ReplicateCurrentToolOnStages(List<StageData> targetStages)
        {
            if (_replicableToolButtons[0].isOn)
            {
                JigSingleton<ToolManager>.Instance.SpreadProperty(ToolManager.ElementProperty.Position, targetStages);
            }
            if (_replicableToolButtons[1].isOn)
            {
                JigSingleton<ToolManager>.Instance.SpreadProperty(ToolManager.ElementProperty.Rotation, targetStages);
            }
            if (_replicableToolButtons[2].isOn)
            {
                JigSingleton<ToolManager>.Instance.SpreadProperty(ToolManager.ElementProperty.Scale, targetStages);
            }
            if (_replicableToolButtons[3].isOn)
            {
                JigSingleton<ToolManager>.Instance.SpreadProperty(ToolManager.ElementProperty.Label, targetStages);
            }
            if (_replicableToolButtons[4].isOn)
            {
                JigSingleton<ToolManager>.Instance.SpreadProperty(ToolManager.ElementProperty.Color, targetStages);
            }
            if (_replicableToolButtons[5].isOn)
            {
                JigSingleton<ToolManager>.Instance.SpreadProperty(ToolManager.ElementProperty.Hidden, targetStages);
            }
            if (_replicableToolButtons[6].isOn)
            {
                JigSingleton<ToolManager>.Instance.SpreadProperty(ToolManager.ElementProperty.Spin, targetStages);
            }
            if (_replicableToolButtons[7].isOn)
            {
                JigSingleton<ToolManager>.Instance.SpreadProperty(ToolManager.ElementProperty.TextBox, targetStages);
            }
        }

        /// <summary>
        /// Recomputes the copy, paste and stage buttons from the selection, the copy state, the
        /// active toggles and the stage count.
        /// </summary>
        public void SetButtonInteractability()
        {
            //For the color tool not to be active
            if (!_isOn)
            {
                return;
            }
            bool isAnyToolSelected = false;
            for (int i = 0; i < _replicableToolButtons.Length; i++)
            {
                if (_replicableToolButtons[i].isOn)
                {
                    isAnyToolSelected = true;
                    break;
                }
            }
            if (_currentMode == FlowerMode.Replicate)
            {
                _copyButton.interactable = JigSingleton<SelectionManager>.Instance.SelectedElements.Count == 1;
                // When Colour is on and either nothing is copied or no other toggle is on, paste
                // depends on IsPastingMaterialPossible; otherwise paste stays enabled. Example:
                // copied, with Colour and Position on, gives enabled.
                _pasteButton.interactable = ((!JigSingleton<ElementManager>.Instance.IsElementCopied
                    || !_replicableToolButtons.Any(x => x != JigSingleton<UIController>.Instance.MainCanvasController.ToolBarController.Colour && x.isOn))
                    && JigSingleton<UIController>.Instance.MainCanvasController.ToolBarController.Colour.isOn)
                    ? JigSingleton<ElementManager>.Instance.IsPastingMaterialPossible() 
                    : true;
            }
            else
            {
                _copyButton.interactable = false;
                _pasteButton.interactable = false;
            }
            // Example with 3 stages at index 0: buttons 3 and 4 are off and 0, 1 and 2 are on; at
            // index 2, buttons 0 and 1 are off instead.
            if (isAnyToolSelected || _currentMode == FlowerMode.Import)
            {
                _replicateButtons[4].interactable = JigSingleton<StageManager>.Instance.CurrentStageIndex > 0;
                _replicateButtons[3].interactable = JigSingleton<StageManager>.Instance.CurrentStageIndex > 0;
                _replicateButtons[2].interactable = JigSingleton<StageManager>.Instance.StageCount > 1;
                _replicateButtons[1].interactable = JigSingleton<StageManager>.Instance.CurrentStageIndex < JigSingleton<StageManager>.Instance.StageCount - 1;
                _replicateButtons[0].interactable = JigSingleton<StageManager>.Instance.CurrentStageIndex < JigSingleton<StageManager>.Instance.StageCount - 1;
            }
            else
            {
                for (int i = 0; i < _replicateButtons.Length; i++)
                {
                    _replicateButtons[i].interactable = false;
                }
            }
        }

        /// <summary>
        /// Stage changes change which neighbouring stages exist, so the button states are
        /// recomputed.
        /// </summary>
        private void OnStageChanged(object target, object data)
        {
            SetButtonInteractability();
        }

        /// <summary>
        /// Only the linear layout depends on the toolbar's button heights, so only that layout is
        /// rebuilt when the selection changes.
        /// </summary>
        private void OnSelectionChanged(object target, object data)
        {
            if (_isOn && CurrentDisplayMode == DisplayMode.Linear)
            {
                RefreshButtons();
            }
        }

        /// <summary>
        /// Listeners exist only while enabled and are removed in OnDisable.
        /// </summary>
        private void OnEnable()
        {
            EventManager.StartListening(Events.StageChanged, OnStageChanged);
            EventManager.StartListening(Events.SelectionChanged, OnSelectionChanged);
        }

        private void OnDisable()
        {
            EventManager.StopListening(Events.StageChanged, OnStageChanged);
            EventManager.StopListening(Events.SelectionChanged, OnSelectionChanged);
        }
    }
}
