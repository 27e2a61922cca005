/*
 * Drives the full-screen thumbnail framing overlay: Show hides or re-parents the editor's other UI
 * and enables the thumbnail camera, and Hide puts them back and reports through OnHideAction
 * whether a thumbnail was saved. While it is open, the user picks a preset colour and a brightness
 * slider value; GetFinalColor turns these into the background colours sent to the thumbnail
 * camera. The take button captures the centred thumbnail rect from that camera, and SetThumbnail
 * uploads or stores it, then closes. The AI path captures the same view, switches the camera to a
 * grey, model-free mode, and requests an enhanced image. That image is shown as a preview until
 * the user confirms it. SetState keeps buttons, panels, the spinner and the camera mode in step
 * with the current State.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using QuanoRen.Analytics;
using QuanoRen.FeatureFlags;
using QuanoRen.UIToolkit;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    /// <summary>
    /// Overlays Users can see while framing the Jig to take the thumbnail for it.
    /// </summary>
    public class ThumbnailOverlayController : MonoBehaviour
    {
        [SerializeField]
        private Image _jigArea;
        [SerializeField]
        private Image _jigNameArea;
        [SerializeField]
        private TMPro.TMP_Text _jigName;
        [SerializeField]
        private RectTransform _thumbnailRectTransform;
        [SerializeField]
        private RectTransform _backgroundRectTransform;
        [SerializeField]
        private AnimationCurve _flashCurve;

        /// <summary>
        /// Read from the GameManager singleton on every access, not cached, so each use goes to
        /// whatever camera controller GameManager currently holds.
        /// </summary>
        private ThumbnailCameraController _thumbnailCameraController => JigSingleton<GameManager>.Instance.ThumbnailCamera;

        /// <summary>
        /// The three textures are created once in Awake and then rewritten in place each time a
        /// gradient or rainbow sprite is generated.
        /// </summary>
        private Texture2D _colorTexture;
        private Texture2D _gradientTexture;
        private Texture2D _brightnessTexture;
        private Sprite _gradientSprite;
        private Gradient _alphaGradient;
        /// <summary>
        /// Key arrays built by GenerateBrightnessGradient and reused by GenerateAlphaGradient,
        /// which only overwrites their colours, so the brightness gradient must be generated first.
        /// </summary>
        private GradientColorKey[] _colorKey;
        private GradientAlphaKey[] _alphaKey;
        private Gradient _brightnessGradient;

        [SerializeField]
        private Image _brightnessImage;

        [SerializeField]
        private Slider _sliderA;
        [SerializeField]
        private Slider _sliderB;

        /// <summary>
        /// _colorA is set from slider A's hue at full saturation and value; both colours feed the
        /// two colour keys of GenerateAlphaGradient.
        /// </summary>
        private Color _colorA;
        private Color _colorB;

        [SerializeField]
        private RectTransform _colorPanelRect;
        [SerializeField]
        private RectTransform _presetPanelRect;
        [SerializeField]
        private GameObject _presetButton;
        [SerializeField]
        private PresetColor[] _presetColors;
        /// <summary>
        /// Chosen by OnColorPresetToggleValueChanged; until a toggle switches on it holds the
        /// default struct, so its colours are all zero.
        /// </summary>
        private PresetColor _currentPreset;
        [SerializeField]
        private float _presetSize = 50;
        /// <summary>
        /// Extra distance added to half a toggle's size when SizeAroundPoint decides whether a
        /// point is close enough to select that toggle.
        /// </summary>
        private float _presetSelectionOffset;
        [SerializeField]
        private Direction _presetsDirection;
        /// <summary>
        /// Sibling index of the iPad stage ribbon under the main canvas, saved by Show so Hide can
        /// put the ribbon back in the same place.
        /// </summary>
        private int _ribbonPanelSiblingIndex = 1;
        private ColorPresetToggle _selectedToggle;

        /// <summary>
        /// Reset by Show, set by SetThumbnail after a successful save, and passed to OnHideAction
        /// when the overlay hides.
        /// </summary>
        private bool _thumbnailTaken = false;

        [SerializeField]
        private RectTransform _colourPanelPlacementRect;
        [SerializeField]
        private RectTransform _presetsPanelPlacementRect;

        [SerializeField]
        private HorizontalLayoutGroup _mainLayoutGroup;

        /// <summary>
        /// Filled by PopulatePresetPanel in the same order as _presetColors, so a toggle's position
        /// in this list equals its preset index.
        /// </summary>
        private List<ColorPresetToggle> _presetToggles = new List<ColorPresetToggle>();

        [SerializeField]
        private GameObject _generatingThumbnailOverlay;

        [SerializeField]
        private GameObject _aiSpinner;

        [SerializeField]
        private Image _aiThumbnailImageOverlay;

        [SerializeField]
        private Button _takeThumbnailButton;

        [SerializeField]
        private Button _aiButton;

        [SerializeField]
        private Button _closeButton;

        [SerializeField]
        private Tooltip _aiButtonTooltip;

        [SerializeField]
        private string _aiButtonTooltipText = "Enhance this thumbnail’s background with AI, based on your Jig’s name and description.";

        [SerializeField]
        private string _aiButtonOptOutTooltipText = "AI features are currently disabled for your team.";

        [SerializeField]
        private State _currentState = State.Thumbnail;

        /// <summary>
        /// Enhanced texture waiting for confirmation in the AIThumbnailPreview state; cleared after
        /// it is saved or when generation fails.
        /// </summary>
        private Texture2D _temporaryAIThumbnail;

        // Store previous camera state for restoration
        private int _previousCullingMask;
        private CameraClearFlags _previousClearFlags;
        private Color _previousBackgroundColor;

        private enum Direction
        {
            Horizontal, Vertical
        }

        /// <summary>
        /// ButtonColor tints the toggle swatch and slider handle, OutterColor and InnerColor become
        /// the camera background, and SaturationZero makes GetFinalColor force saturation to zero.
        /// </summary>
        [Serializable]
        private struct PresetColor
        {
            public Color ButtonColor;
            public Color OutterColor;
            public Color InnerColor;
            public bool SaturationZero;
        }

        /// <summary>
        /// Thumbnail is the normal framing state, GeneratingAIThumbnail locks the buttons while a
        /// request runs, and AIThumbnailPreview shows the enhanced result for confirmation.
        /// </summary>
        private enum State
        {
            Thumbnail, GeneratingAIThumbnail, AIThumbnailPreview
        }

        /// <summary>
        /// Called at the end of Hide with true only if a thumbnail was saved since the last Show.
        /// </summary>
        public Action<bool> OnHideAction;

        /// <summary>
        /// Runs before Start, which relies on the toggles created here and selects one of them.
        /// </summary>
        private void Awake()
        {
            // Gradient and rainbow textures are 128 pixels wide and 1 high; the brightness texture
            // is 1 wide and 128 high, so it is sampled vertically.
            _gradientTexture = new Texture2D(128, 1);
            _brightnessTexture = new Texture2D(1, 128);
            _colorTexture = new Texture2D(128, 1);

            _brightnessImage.sprite = GenerateBrightnessGradient();

            // Must come after GenerateBrightnessGradient only if a preset selection triggers
            // colour work, and before Start, which indexes _presetToggles.
            PopulatePresetPanel();
        }

        // Start is called before the first frame update
        private IEnumerator Start()
        {
            // Starts the brightness slider at 0.5, the neutral point where GetFinalColor leaves a
            // preset's saturation and value unchanged.
            _sliderB.value = 0.5f;
            // Turning a random toggle on raises its onValueChanged listener, which sets
            // _currentPreset and pushes the background colours to the camera. At least one preset
            // is needed: with an empty list Random.Range(0, 0) returns 0, which is out of range.
            _presetToggles[UnityEngine.Random.Range(0, _presetToggles.Count)].isOn = true;
            if (JigSingleton<GameManager>.Instance.AnyIPhone())
            {
                if (!JigSingleton<GameManager>.Instance.IPhoneX())
                {
                    // iPhones other than the X-type model get 80 units of horizontal padding on
                    // the main layout group.
                    if (_mainLayoutGroup != null)
                    {
                        _mainLayoutGroup.padding.left = 80;
                        _mainLayoutGroup.padding.right = 80;
                    }
                }
                // Waiting two end-of-frames lets the layout settle, so the placement rects report
                // their final position and size before InitForIphone copies them.
                yield return new WaitForEndOfFrame();
                yield return new WaitForEndOfFrame();
                InitForIphone();
            }
        }

        /// <summary>
        /// Moves and resizes the colour and preset panels to match their placement rects; each
        /// panel is left as it is when its placement rect is unassigned.
        /// </summary>
        private void InitForIphone()
        {
            if (_colourPanelPlacementRect != null)
            {
                _colorPanelRect.position = _colourPanelPlacementRect.position;
                _colorPanelRect.sizeDelta = _colourPanelPlacementRect.rect.size;
            }

            if (_presetsPanelPlacementRect != null)
            {

                _presetPanelRect.position = _presetsPanelPlacementRect.position;
                _presetPanelRect.sizeDelta = _presetsPanelPlacementRect.rect.size;
            }
        }

        /// <summary>
        /// Shows the overlay.
        /// </summary>
        public void Show(Action<bool> onHide = null)
        {
            // Clearing the flag and any leftover AI texture makes each opening start fresh, so
            // OnHideAction reports only what happened during this session.
            OnHideAction = onHide;
            _thumbnailTaken = false;
            _temporaryAIThumbnail = null;

            // Entering the Thumbnail state also restores any camera settings left over from an AI
            // capture.
            SetState(State.Thumbnail);

            // Selection is cleared and then disabled so clicks in the framed view cannot pick
            // scene objects while the overlay is open; Hide enables it again.
            JigSingleton<SelectionManager>.Instance.UnselectAll();
            JigSingleton<SelectionManager>.Instance.SelectionEnable = false;

            JigSingleton<UIController>.Instance.MainCanvasController.NavigationBar.UnselectAll();
            JigSingleton<UIController>.Instance.MainCanvasController.NavigationBar.Hide(immediate: true);
            JigSingleton<UIController>.Instance.MainCanvasController.WorkspaceController.SetShareButtonActive(false);
            JigSingleton<UIController>.Instance.MainCanvasController.WorkspaceController.SetPerformanceButtonIndicatorActive(false);
            JigSingleton<UIController>.Instance.MainCanvasController.WorkspaceController.SetDisplayAdvancedToolsButtonActive(false);
            JigSingleton<UIController>.Instance.MainCanvasController.ModelStorePanelController.Hide(doTransition: false, callback: null);
            JigSingleton<UIController>.Instance.MainCanvasController.WorkspaceController.SetAdvancedToolPanelVisibility(false, doTransition: false);
            JigSingleton<UIController>.Instance.MainCanvasController.WorkspaceController.SetElementTreePanelVisibility(false, doTransition: false, setFlag: false);

            // On iPad the stage ribbon stays visible by moving it under this overlay; on other
            // devices it is simply deactivated.
            if (JigSingleton<GameManager>.Instance.AnyIpad())
            {
                // The index must be read before SetParent, which removes the ribbon from the main
                // canvas's children.
                _ribbonPanelSiblingIndex = JigSingleton<UIController>.Instance.MainCanvasController.StageRibbonPanelController.transform.GetSiblingIndex();
                JigSingleton<UIController>.Instance.MainCanvasController.StageRibbonPanelController.transform
                    .SetParent(transform);

                JigSingleton<UIController>.Instance.MainCanvasController.StageRibbonPanelController.AddStepButtonController.SetNudgeVisibility(false);
            }
            else
            {
                JigSingleton<UIController>.Instance.MainCanvasController.StageRibbonPanelController.gameObject.SetActive(false);
            }

            JigSingleton<UIController>.Instance.MainCanvasController.StageInstructionPanelController.gameObject.SetActive(false);
            JigSingleton<GameManager>.Instance.GroundPlatform.SetVisibility(false);
            JigSingleton<UIController>.Instance.DescriptionCanvasController.HideAllLabels(immediate: true);
            gameObject.SetActive(true);
            // The project name is written each time the overlay opens, so renames made while it
            // was closed are shown.
            _jigName.SetText(DataManager.JigMetaData.ProjectName);
            _thumbnailCameraController.gameObject.SetActive(true);

            // The event name string is raised as written; listeners must use the same spelling.
            EventManager.TriggerEvent("ThumbnailCamereaOpened", null, null);
        }

        /// <summary>
        /// Hides the overlay.
        /// </summary>
        public void Hide()
        {
            // Undoes Show's changes; the camera is switched off and OnHideAction runs only after
            // the editor UI is restored.
            JigSingleton<SelectionManager>.Instance.SelectionEnable = true;
            JigSingleton<UIController>.Instance.MainCanvasController.StageInstructionPanelController.gameObject.SetActive(true);
            JigSingleton<GameManager>.Instance.GroundPlatform.SetVisibility(true);
            // Deactivating this object also runs OnDisable, which stops listening for resolution
            // changes.
            gameObject.SetActive(false);
            JigSingleton<UIController>.Instance.MainCanvasController.NavigationBar.Show();
            JigSingleton<UIController>.Instance.MainCanvasController.WorkspaceController.SetShareButtonActive(true);
            JigSingleton<UIController>.Instance.MainCanvasController.WorkspaceController.SetPerformanceButtonIndicatorActive(true);
            JigSingleton<UIController>.Instance.MainCanvasController.WorkspaceController.SetDisplayAdvancedToolsButtonActive(true);

            // The advanced tool and element tree panels are shown again only when a jig is loaded.
            if (JigSingleton<GameManager>.Instance.JigLoaded())
            {
                JigSingleton<UIController>.Instance.MainCanvasController.WorkspaceController.SetAdvancedToolPanelVisibility(true, doTransition: false);
                JigSingleton<UIController>.Instance.MainCanvasController.WorkspaceController.SetElementTreePanelVisibility(true, doTransition: false, setFlag: false);
            }

            JigSingleton<UIController>.Instance.DescriptionCanvasController.ShowHiddenLabels();

            // Moves the ribbon back to the main canvas and restores the saved index, matching the
            // re-parenting done in Show.
            if (JigSingleton<GameManager>.Instance.AnyIpad())
            {
                JigSingleton<UIController>.Instance.MainCanvasController.StageRibbonPanelController.transform
                  .SetParent(JigSingleton<UIController>.Instance.MainCanvas.transform);
                JigSingleton<UIController>.Instance.MainCanvasController.StageRibbonPanelController.transform
                    .SetSiblingIndex(_ribbonPanelSiblingIndex);
                JigSingleton<UIController>.Instance.MainCanvasController.StageRibbonPanelController.UpdateCreateNudgeVisibility();
            }
            else
            {
                JigSingleton<UIController>.Instance.MainCanvasController.StageRibbonPanelController.gameObject.SetActive(true);
            }

            _thumbnailCameraController.gameObject.SetActive(false);

            // Invoked last so the callback sees the editor in its restored state; passes whether a
            // thumbnail was saved.
            OnHideAction?.Invoke(_thumbnailTaken);
        }

        /// <summary>
        /// Applies every UI consequence of a state change in one place; callers change state only
        /// through this method.
        /// </summary>
        private void SetState(State state)
        {
            _currentState = state;
            var showThumbnailUi = state == State.Thumbnail;
            var showGeneratingUi = state == State.GeneratingAIThumbnail;
            var showPreviewUi = state == State.AIThumbnailPreview;

            // AI defaults to allowed when no AccountManager exists; otherwise the account setting
            // decides both the tooltip text and whether the AI button can be pressed.
            var aiAllowed = true;
            if (JigSingleton<AccountManager>.Instance != null)
                aiAllowed = JigSingleton<AccountManager>.Instance.IsAIFeaturesEnabled;

            _aiButtonTooltip.SetText(aiAllowed ? _aiButtonTooltipText : _aiButtonOptOutTooltipText, "");

            // During generation the take, AI and close buttons are all locked, so the user cannot
            // save, start a second request, or close the overlay mid-request.
            _takeThumbnailButton.interactable = !showGeneratingUi;
            _aiButton.interactable = aiAllowed && !showGeneratingUi;
            _closeButton.interactable = !showGeneratingUi;
            _generatingThumbnailOverlay.gameObject.SetActive(showGeneratingUi);
            _aiThumbnailImageOverlay.gameObject.SetActive(showPreviewUi);

            // Control AI thumbnail generation spinner animation
            if (_aiSpinner != null)
            {
                // Kill any existing rotation tweens
                _aiSpinner.transform.DOKill();

                // DOKill above stops any earlier rotation, so entering this state again does not
                // stack tweens; the new tween adds -360 degrees each second and repeats forever.
                if (showGeneratingUi)
                {
                    _aiSpinner.SetActive(true);
                    // Simple continuous Z-axis rotation
                    _aiSpinner.transform
                        .DORotate(new Vector3(0, 0, -360f), 1f, RotateMode.LocalAxisAdd)
                        .SetLoops(-1, LoopType.Incremental)
                        .SetEase(Ease.Linear);
                }
                else
                {
                    _aiSpinner.SetActive(false);
                }
            }

            // Colour and preset panels appear only while framing; the jig name stays visible in
            // the preview so the enhanced image is seen with its label.
            _colorPanelRect.gameObject.SetActive(showThumbnailUi);
            _presetPanelRect.gameObject.SetActive(showThumbnailUi);

            // Show jig name during thumbnail and preview states
            _jigName.gameObject.SetActive(showThumbnailUi || showPreviewUi);

            // Control camera mode: Models visible only during Thumbnail state
            if (showThumbnailUi)
            {
                // The camera is restored only when entering Thumbnail; the generating and preview
                // states keep whatever mode the AI coroutine set.
                SetCameraState(showModels: true);
            }

            Debug.Log($"[ThumbnailOverlayController] State: {state}");
        }

        /// <summary>
        /// Called when user clicks AI thumbnail generation button.
        /// </summary>
        public void OnAIButtonClicked()
        {
            // The state changes first so the buttons are locked before the coroutine starts and
            // runs up to its first yield.
            SetState(State.GeneratingAIThumbnail);
            StartCoroutine(GenerateAIThumbnailCoroutine());
            JigAnalytics.LogAIThumbnailButtonClicked();
        }

        /// <summary>
        /// Coroutine that captures the current view and requests an AI-enhanced thumbnail from it.
        /// </summary>
        private IEnumerator GenerateAIThumbnailCoroutine()
        {
            // Runs without yielding in normal flow; it is a coroutine only so the capture failure
            // can end it with yield break. The enhancement result arrives later through the
            // callback.
            Debug.Log("[AI Thumbnail] User requested AI generation from overlay");

            Texture2D sourceScreenshot = null;

            // Order matters: models must be visible for the capture, and the camera is switched to
            // grey with no models only after the source image exists.
            try
            {
                // Step 1: Switch to 3D camera mode using centralized method
                SetCameraState(showModels: true);

                // Step 2: Capture the 3D screenshot
                sourceScreenshot = CaptureThumbnailFromView();

                // A null capture restores the camera, returns to Thumbnail and ends without
                // calling the enhancement service.
                if (sourceScreenshot == null)
                {
                    Debug.LogError("[AI Thumbnail] Failed to capture source thumbnail");
                    // Restore camera to show models again
                    SetCameraState(showModels: true);

                    // Return to thumbnail state
                    SetState(State.Thumbnail);
                    yield break;
                }

                Debug.Log("[AI Thumbnail] Source captured, starting enhancement...");

                // Step 3: Switch to graph camera mode using centralized method
                SetCameraState(showModels: false);
            }
            catch (Exception ex)
            {
                // On an exception the camera is restored and the state returns to Thumbnail.
                Debug.LogError($"[AI Thumbnail] Unexpected error during generation: {ex.Message}\n{ex.StackTrace}");
                SetCameraState(showModels: true);
                SetState(State.Thumbnail);
                _temporaryAIThumbnail = null;
            }

            // Step 4: Call AI enhancement directly
            _thumbnailCameraController.GenerateAIEnhancedThumbnailAsync(
                sourceScreenshot,
                DataManager.JigMetaData.ProjectName,
                DataManager.JigMetaData.ProjectDescription,
                (aiSuccess, enhancedThumbnail) =>
                {
                    // Success needs both the flag and a non-null texture; anything else goes to
                    // the error popup branch.
                    if (aiSuccess && enhancedThumbnail != null)
                    {
                        Debug.Log("[AI Thumbnail] Preview ready for user confirmation");
                        // Kept rather than saved, so nothing is uploaded until the user confirms
                        // with the take button.
                        _temporaryAIThumbnail = enhancedThumbnail;

                        // Update preview overlay with enhanced thumbnail
                        if (_aiThumbnailImageOverlay != null)
                        {
                            // Sprite covers the whole texture with a centred pivot.
                            var sprite = Sprite.Create(_temporaryAIThumbnail,
                                new Rect(0, 0, _temporaryAIThumbnail.width, _temporaryAIThumbnail.height),
                                new Vector2(0.5f, 0.5f));
                            _aiThumbnailImageOverlay.sprite = sprite;
                        }

                        // Transition to preview state - user must confirm to save
                        SetState(State.AIThumbnailPreview);
                    }
                    else
                    {
                        // Failure shows a popup whose Retry button calls OnAIButtonClicked,
                        // starting a full new capture and request, then returns to Thumbnail,
                        // which also restores the camera.
                        Debug.LogError("[AI Thumbnail] Enhancement failed in overlay");
                        
                        // Show error popup
                        var popupManager = JigSingleton<UIManager>.Instance.PopupMedia;
                        popupManager.Configure(
                            title: "Error",
                            description: "Something went wrong while creating your thumbnail. Please try again.",
                            type: PopupType.Error,
                            showCheckbox: false,
                            checkboxLabel: "Don't show this again",
                            dismissable: true
                        );
                        popupManager.Show(
                            PopupButton.Primary(
                                "Retry", 
                                OnAIButtonClicked, 
                                true
                            ), 
                            PopupButton.Secondary(
                                "Cancel", 
                                null, 
                                true
                            )
                        );
                        
                        // Return to thumbnail state
                        SetState(State.Thumbnail);
                        _temporaryAIThumbnail = null;
                    }
                }
            );
        }


        /// <summary>
        /// Sets the camera state for thumbnail capture.
        /// When showModels=false: Sets camera to gray background with models hidden (for AI capture).
        /// When showModels=true: Restores camera to its original state (models visible, original settings).
        /// </summary>
        /// <param name="showModels">True to restore models and original camera settings, False to hide models and set gray background</param>
        private void SetCameraState(bool showModels)
        {
            // Saving and restoring are paired through _previousCullingMask: a non-zero value means
            // settings are stored. A stored mask of 0 is treated as nothing stored, so restoring
            // then changes nothing.
            if (showModels)
            {
                // Restore original camera settings
                if (_previousCullingMask != 0)
                {
                    // Restores mask, clear flags and background colour together, then zeroes the
                    // mask so a second restore call does nothing.
                    try
                    {
                        _thumbnailCameraController.Camera.cullingMask = _previousCullingMask;
                        _thumbnailCameraController.Camera.clearFlags = _previousClearFlags;
                        _thumbnailCameraController.Camera.backgroundColor = _previousBackgroundColor;
                        _previousCullingMask = 0;
                        Debug.Log("[AI Thumbnail] Camera state restored with previous background color");
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError($"[AI Thumbnail] Failed to restore camera state: {ex.Message}");
                    }
                }
            }
            else
            {
                // Store current camera settings before modifying
                _previousCullingMask = _thumbnailCameraController.Camera.cullingMask;
                // Saving happens on every call with false; calling it twice without a restore in
                // between would overwrite the saved settings with the grey, model-free ones.
                _previousClearFlags = _thumbnailCameraController.Camera.clearFlags;
                _previousBackgroundColor = _thumbnailCameraController.Camera.backgroundColor;

                // Hide models and set gray background for AI capture
                _thumbnailCameraController.Camera.cullingMask = 0;
                // A culling mask of 0 renders no layers, so the camera clears to plain grey,
                // giving the enhancement service a background without models.
                _thumbnailCameraController.Camera.clearFlags = CameraClearFlags.SolidColor;
                _thumbnailCameraController.Camera.backgroundColor = Color.gray;
                Debug.Log("[AI Thumbnail] Camera set to gray background with models hidden");
            }
        }

        /// <summary>
        /// Called when user clicks the "Take Thumbnail" button.
        /// Handles both AI-confirmed and preset-based thumbnail saving.
        /// </summary>
        public void OnTakeThumbnailButtonClicked()
        {
            // Check if we have an AI-generated thumbnail from AIThumbnailPreview state
            if (_currentState == State.AIThumbnailPreview && _temporaryAIThumbnail != null)
            {
                // A confirmed AI image is saved without the flash or a new capture; returning to
                // Thumbnail first restores the camera before SetThumbnail hides the overlay.
                Debug.Log("[AI Thumbnail] User confirmed AI thumbnail");

                // Restore state
                SetState(State.Thumbnail);

                SetThumbnail(_temporaryAIThumbnail);
                _temporaryAIThumbnail = null;
                return;
            }

            // Normal preset thumbnail capture
            FlashOnTakeThumbnail();
            // FlashOnTakeThumbnail only starts a tween, so the capture runs in the same frame as
            // the flash begins.
            TakeThumbnail();
        }

        /// <summary>
        /// Called when user clicks the close button (X).
        /// </summary>
        public void OnCloseButtonClicked()
        {
            Hide();
        }

        /// <summary>
        /// Shows the main canvas flash image at full white and fades its alpha to 0 over 0.7
        /// seconds along _flashCurve, then deactivates it.
        /// </summary>
        private void FlashOnTakeThumbnail()
        {
            JigSingleton<UIController>.Instance.MainCanvasController.FlashImage.gameObject.SetActive(true);
            JigSingleton<UIController>.Instance.MainCanvasController.FlashImage.color = Color.white;

            JigSingleton<UIController>.Instance.MainCanvasController.FlashImage
                .DOFade(0.0f, 0.7f)
                .SetEase(_flashCurve)
                .OnComplete(() =>
                {
                    JigSingleton<UIController>.Instance.MainCanvasController.FlashImage
                        .gameObject.SetActive(false);
                });
        }

        /// <summary>
        /// Captures thumbnail from the 3D view rect bounds.
        /// </summary>
        /// <returns>Thumbnail for AI enhancement or display</returns>
        private Texture2D CaptureThumbnailFromView()
        {
            // The canvas x scale is passed along with sizes in canvas units, so the camera
            // controller can convert them to pixels.
            var canvasLocalScale = JigSingleton<UIController>.Instance.MainCanvasController.transform.localScale;
            var height = Mathf.RoundToInt(_thumbnailRectTransform.rect.height);
            var width = Mathf.RoundToInt(_thumbnailRectTransform.rect.width);
            // Padding is half the space left around the thumbnail rect, which treats that rect as
            // centred on the main canvas. For example, a 1920-wide canvas and a 1200-wide rect
            // give (1920 - 1200) / 2 = 360.
            var paddingRight = Mathf.RoundToInt(
                (JigSingleton<UIController>.Instance.MainCanvasController.Rect.rect.width
                 - _thumbnailRectTransform.rect.width) / 2.0f);
            var paddingTop = Mathf.RoundToInt(
                (JigSingleton<UIController>.Instance.MainCanvasController.Rect.rect.height
                 - _thumbnailRectTransform.rect.height) / 2.0f);

            // Returns whatever the camera controller produces; the null case is handled by both
            // callers.
            var thumbnailScreenshot = _thumbnailCameraController
                .CaptureThumbnail(canvasLocalScale.x, width, height, paddingRight, paddingTop);

            return thumbnailScreenshot;
        }

        /// <summary>
        /// Captures thumbnail using preset background colors
        /// </summary>
        private void TakeThumbnail()
        {
            // Captures with the models visible and the preset background, then saves and closes
            // through SetThumbnail.
            var thumbnailScreenshot = CaptureThumbnailFromView();
            SetThumbnail(thumbnailScreenshot);
        }

        /// <summary>
        /// Saves a finished thumbnail: online it is uploaded, offline it only goes into the jig
        /// settings. With autoHide it then closes the overlay.
        /// </summary>
        private void SetThumbnail(Texture2D screenshot, Boolean autoHide = true)
        {
            // A null screenshot returns early, leaving _thumbnailTaken unchanged and the overlay
            // open.
            if (screenshot == null)
            {
                Debug.LogError("[ThumbnailOverlayController] Cannot set null thumbnail");
                return;
            }

            if (!JigSingleton<ServerManager>.Instance.IsOfflineDemo)
            {
                // The texture is encoded to PNG for upload; the string arguments are passed as
                // they stand.
                JigSingleton<ServerManager>.Instance.UploadJigThumbnail(
                    DataManager.JigMetaData,
                    screenshot.EncodeToPNG(),
                    false,
                    "6x6",
                    "medium");
                // Flags the home panel's jig list for a refresh so the new thumbnail appears
                // there.
                UIController.HomePanelController.CreatePanelController.ShouldRefreshJigList = true;

                // Listeners receive the jig id and the texture itself.
                EventManager.TriggerEvent(Events.ThumbnailTaken, DataManager.JigMetaData.Id, screenshot);
            }
            else
            {
                // Offline demo mode only hands the texture to the jig settings panel; nothing is
                // uploaded and no event is raised.
                JigSingleton<UIController>.Instance.MainCanvasController.JigSettings.SetThumbnail(screenshot);
            }

            // Set only after the save branch has run, so the following Hide reports success to
            // OnHideAction.
            _thumbnailTaken = true;
            JigAnalytics.LogThumbnailSaved();

            // Close the overlay after taking thumbnail
            if (autoHide)
            {
                Hide();
            }
        }

        /// <summary>
        /// Fills the 128-pixel colour texture with a full hue sweep: pixel x gets hue x / 127, so
        /// pixel 0 is hue 0 and pixel 127 is hue 1, both red.
        /// </summary>
        public Sprite GenerateRainbow()
        {
            // Fill the texture with a rainbow gradient
            for (int x = 0; x < _colorTexture.width; x++)
            {
                _colorTexture.SetPixel(x, 0, Color.HSVToRGB((float)x / (_colorTexture.width - 1), 1f, 1f));
            }
            // Apply all the new colors to the texture
            _colorTexture.Apply();

            // Create a new sprite using our texture
            return (Sprite.Create(_colorTexture, new Rect(0, 0, _colorTexture.width, _colorTexture.height), new Vector2(0.5f, 0.5f), 100.0f));
        }

        private Sprite GenerateBrightnessGradient()
        {
            // Two colour keys at times 0 and 1, with colours set further down; alpha stays opaque
            // up to 0.5, then fades to transparent at 1.
            _colorKey = new GradientColorKey[2];
            _colorKey[0].time = 0f;
            _colorKey[1].time = 1f;

            _alphaKey = new GradientAlphaKey[3];
            _alphaKey[0].alpha = 1f;
            _alphaKey[0].time = 0f;
            _alphaKey[1].alpha = 1f;
            _alphaKey[1].time = 0.5f;
            _alphaKey[2].alpha = 0f;
            _alphaKey[2].time = 1f;

            // Black to white over the keys above, so the bottom of the vertical texture is opaque
            // black and the top is transparent white.
            _brightnessGradient = new Gradient();
            _colorKey[0].color = Color.black;
            _colorKey[1].color = Color.white;

            _brightnessGradient.SetKeys(_colorKey, _alphaKey);

            for (int y = 0; y < _brightnessTexture.height; y++)
            {
                // Row y samples the gradient at y / 127, so the first and last rows hit its two
                // ends exactly.
                _brightnessTexture.SetPixel(0, y, _brightnessGradient.Evaluate((float)y / (_brightnessTexture.height - 1)));
            }

            _brightnessTexture.Apply();

            // Create a new sprite using our texture
            return (Sprite.Create(_brightnessTexture, new Rect(0, 0, _brightnessTexture.width, _brightnessTexture.height), new Vector2(0.5f, 0.5f), 100.0f));
        }

        /// <summary>
        /// Reuses the key arrays from GenerateBrightnessGradient, replacing only their colours with
        /// _colorA and _colorB; the alpha fade over the second half stays the same.
        /// </summary>
        private Sprite GenerateAlphaGradient()
        {
            _alphaGradient = new Gradient();
            _colorKey[0].color = _colorA;
            _colorKey[1].color = _colorB;

            _alphaGradient.SetKeys(_colorKey, _alphaKey);

            // Column x samples at x / 127 across the 128-pixel texture.
            for (int x = 0; x < _gradientTexture.width; x++)
            {
                _gradientTexture.SetPixel(x, 0, _alphaGradient.Evaluate((float)x / (_gradientTexture.width - 1)));
            }

            _gradientTexture.Apply();

            // A new sprite is created on each call and kept in _gradientSprite as well as
            // returned.
            _gradientSprite = Sprite.Create(_gradientTexture, new Rect(0, 0, _gradientTexture.width, _gradientTexture.height), new Vector2(0.5f, 0.5f), 100.0f);

            return _gradientSprite;
        }

        /// <summary>
        /// Makes one toggle per preset colour under the preset panel, sized _presetSize square and
        /// tinted with ButtonColor.
        /// </summary>
        private void PopulatePresetPanel()
        {
            for (var i = 0; i < _presetColors.Length; i++)
            {
                GameObject presetButton = Instantiate(_presetButton, _presetPanelRect.transform);
                ColorPresetToggle colorPreset = presetButton.GetComponent<ColorPresetToggle>();
                colorPreset.GetComponent<RectTransform>().sizeDelta = new Vector2(_presetSize, _presetSize);

                colorPreset.SetColor(_presetColors[i].ButtonColor, _presetColors[i].ButtonColor);
                // The loop variable is copied so each listener keeps its own preset index.
                int index = i;
                // The listener ignores the new bool and reads toggle.isOn itself; only the toggle
                // that switched on changes the preset.
                colorPreset.onValueChanged.AddListener((a) => OnColorPresetToggleValueChanged(colorPreset, index));
                presetButton.SetActive(true);
                // Index is set after the object is activated; the listener uses the captured
                // index, not this property.
                colorPreset.Index = index;
                _presetToggles.Add(colorPreset);
            }
        }

        /// <summary>
        /// Both returned colours are the same: hue h with saturation and value both set to sv.
        /// </summary>
        public Color[] GetPresetColors(float h, float sv)
        {
            Color[] colors =
            {
                Color.HSVToRGB(h, sv, sv),
                Color.HSVToRGB(h, sv, sv)
            };

            return colors;
        }

        /// <summary>
        /// The brightness handle preview uses slider B for both saturation and value: B = 0.5 gives
        /// saturation 1 and value 1, B = 1 gives saturation 0 and value 2, and B = 0 gives
        /// saturation 2 and value 0. These values are not clamped here.
        /// </summary>
        public void OnSliderAValueChanged()
        {
            _colorA = Color.HSVToRGB(_sliderA.value, 1, 1);

            _sliderA.targetGraphic.color = _colorA;
            _brightnessImage.color = _colorA;
            _sliderB.targetGraphic.color = Color.HSVToRGB(_sliderA.value, 1 - ((_sliderB.value - 0.5f) / 0.5f), _sliderB.value * 2);
        }

        /// <summary>
        /// Recolours the handle from the current preset's button colour and sends the adjusted
        /// preset colours to the thumbnail camera.
        /// </summary>
        public void OnSliderBValueChanged()
        {
            _sliderB.targetGraphic.color = GetFinalColor(_currentPreset.ButtonColor);

            SetThumbnailBackgroundColor();
        }

        /// <summary>
        /// Shifts a colour in HSV by slider B; hue is kept. For B = 0.5 both offsets are 0 and the
        /// colour is unchanged. B = 1 lowers saturation by 0.4 and raises value by 0.7, and B = 0
        /// raises saturation by 0.4 and lowers value by 0.7. Results are not clamped here.
        /// </summary>
        private Color GetFinalColor(Color color)
        {
            float h, s, v;
            Color.RGBToHSV(color, out h, out s, out v);
            // With SaturationZero the saturation is forced to 0 whatever the slider value, so the
            // preset stays grey.
            color = Color.HSVToRGB(h, _currentPreset.SaturationZero ? 0 : s - (_sliderB.value * 2 - 1) * 0.4f, v - (1 - _sliderB.value * 2) * 0.7f);

            return color;
        }

        /// <summary>
        /// Outer and inner preset colours go through the same slider adjustment before reaching the
        /// camera.
        /// </summary>
        private void SetThumbnailBackgroundColor()
        {
            _thumbnailCameraController.SetBackgroundColor(GetFinalColor(_currentPreset.OutterColor), GetFinalColor(_currentPreset.InnerColor));
        }

        private void OnColorPresetToggleValueChanged(ColorPresetToggle toggle, int index)
        {
            // Toggles switching off are ignored, so a change of selection acts once, for the
            // toggle that switched on.
            if (toggle.isOn)
            {
                _selectedToggle = toggle;
                _currentPreset = _presetColors[index];
                _brightnessImage.color = _presetColors[index].ButtonColor;

                _sliderB.targetGraphic.color = GetFinalColor(_currentPreset.ButtonColor);
                // Slider B eases back to the neutral 0.5 over 0.2 seconds.
                // SetThumbnailBackgroundColor below runs at once with the slider's current value,
                // before the tween ends.
                _sliderB.DOValue(0.5f, 0.2f);
                SetThumbnailBackgroundColor();
            }
        }

        /// <summary>
        /// Scales every toggle by its distance from the point and, when doSelection is set,
        /// switches on any toggle whose centre lies within half its size plus
        /// _presetSelectionOffset.
        /// </summary>
        private void SizeAroundPoint(Vector2 pointPosition, Direction direction = Direction.Horizontal, bool doSelection = true)
        {
            if(direction == Direction.Horizontal)
            {
                for (int i = 0; i < _presetToggles.Count; i++)
                {
                    // Horizontal mode compares the anchored x scaled by the canvas factor with the
                    // point; vertical mode below uses the world y position directly.
                    float distance = Mathf.Abs(_presetToggles[i].Rect.anchoredPosition.x * UIController.CanvasScaleFactor - pointPosition.x);

                    if(doSelection && distance < _presetToggles[i].Rect.sizeDelta.x * 0.5f + _presetSelectionOffset)
                    {
                        _presetToggles[i].isOn = true;
                    }

                    // Scale is 1.6 at distance 0, 1.3 at 100 and 1.0 at 200 or more. Distance is
                    // never negative, so the upper clamp of 3 is not reached.
                    _presetToggles[i].Rect.DOScale(Mathf.Clamp(1.6f - distance / 200 * 0.6f, 1f, 3f), 0.2f);
                }
            }
            else
            {
                for (int j = 0; j < _presetToggles.Count; j++)
                {
                    float distance = Mathf.Abs(_presetToggles[j].Rect.position.y - pointPosition.y);

                    if (doSelection && distance < _presetToggles[j].Rect.sizeDelta.y * 0.5f + _presetSelectionOffset)
                    {
                        _presetToggles[j].isOn = true;
                    }

                    _presetToggles[j].Rect.DOScale(Mathf.Clamp(1.6f - distance / 200 * 0.6f, 1f, 3f), 0.2f);
                }
            }
        }

        /// <summary>
        /// An unassigned background rect is skipped.
        /// </summary>
        private void SetBackgroundSize(Vector2 size)
        {
            if (_backgroundRectTransform != null)
            {
                _backgroundRectTransform.sizeDelta = size;
            }
        }

        /// <summary>
        /// Each activation resizes the background to the main canvas and shows the AI button only
        /// when its feature flag is on.
        /// </summary>
        private void OnEnable()
        {
            SetBackgroundSize(JigSingleton<UIController>.Instance.MainCanvasController.Rect.sizeDelta);
            _aiButton.gameObject.SetActive(Features.IsAIThumbnailsEnabled);
            // Paired with OnDisable, so the resolution listener exists only while the overlay is
            // active.
            EventManager.StartListening(Events.ResolutionChanged, OnResolutionChanged);
        }

        private void OnDisable()
        {
            EventManager.StopListening(Events.ResolutionChanged, OnResolutionChanged);
        }

        /// <summary>
        /// Both event arguments are ignored; the background is resized to the main canvas's current
        /// size.
        /// </summary>
        private void OnResolutionChanged(object arg0, object arg1)
        {
            SetBackgroundSize(JigSingleton<UIController>.Instance.MainCanvasController.Rect.sizeDelta);
        }
    }
}
