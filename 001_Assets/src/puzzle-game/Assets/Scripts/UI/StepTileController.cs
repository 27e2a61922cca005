/*
 * Controls one step tile in a horizontal ribbon of tiles, owned by a parent
 * StageRibbonPanelController found in Awake. It shows selection, multi-selection and
 * animation-group highlight colors, and keeps a TileState bit set that turns the lock,
 * remove/duplicate and custom-viewpoint indicators on and off. On desktop it adds a hover lift,
 * and the remove and duplicate buttons fade in only while hovered. Drags either pass through to
 * the ribbon's ScrollRect or become a reorder: the tile is reparented, follows the pointer with
 * edge auto-pan and tilt, and is then reinserted and the stage order updated. OnPointerDown must
 * run first to record press data, and on touch devices OnLongPressed must arm a reorder before
 * OnBeginDrag sees it.
 */
using DG.Tweening;
using QuanoRen.Analytics;
using QuanoRen.Core.Authorization;
using QuanoRen.Core.Data;
using QuanoRen.UIToolkit;
using SVGImporter;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    /// <summary>
    /// Implements the drag handlers so it can either take over a drag for reordering or forward
    /// each drag phase to the ribbon's ScrollRect, and also supplies context-menu options and
    /// reacts to theme changes.
    /// </summary>
    public class StepTileController : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, QuanoRen.UIToolkit.IContextMenu, IStylableUI
    {
        private RectTransform _rect;
        /// <summary>
        /// Fetches and caches the RectTransform on first use, so callers such as OnPointerDown get
        /// it even if _rect has not been assigned yet.
        /// </summary>
        public RectTransform Rect => _rect != null ? _rect : (_rect = GetComponent<RectTransform>());

        [SerializeField]
        private RectTransform _visualRoot;
        public RectTransform VisualRoot => _visualRoot;

        /// <summary>
        /// Makes the visible content appear to slide from its old spot while the tile's own rect
        /// already sits at its new layout position: the visual root jumps to visualOffset and
        /// tweens back to zero. Killing earlier tweens first keeps a hover lift or an older shift
        /// from fighting it. Example: an offset of (120, 0) shows the content gliding 120 units
        /// left into place.
        /// </summary>
        public void AnimateRibbonShift(Vector2 visualOffset, float duration, Ease ease)
        {
            if (!_visualRoot)
            {
                return;
            }

            _visualRoot.DOKill();
            _visualRoot.anchoredPosition = visualOffset;
            _visualRoot.DOAnchorPos(Vector2.zero, duration).SetEase(ease);
        }

        /// <summary>
        /// Jumps any running visual-root tween, such as a shift or a hover lift, straight to its
        /// end value; without a visual root it does nothing.
        /// </summary>
        public void CompleteRibbonShift()
        {
            if (!_visualRoot)
            {
                return;
            }

            _visualRoot.DOComplete();
        }

        /// <summary>
        /// Stops every tween whose target is the tile's rect, including the remove punch sequence
        /// tagged with SetTarget(_rect), and restores the scale from Awake; size and rotation
        /// tweens on the same rect are stopped too.
        /// </summary>
        public void CompletePunch()
        {
            if (!_rect)
            {
                return;
            }

            _rect.DOKill();
            _rect.localScale = _originalScale;
        }

        /// <summary>
        /// Total length of the two-part punch in SetState; with the field defaults, 0.1 + 0.45 =
        /// 0.55 seconds.
        /// </summary>
        public float RemovePunchDuration => _punchRiseTime + _punchSettleTime;

        /// <summary>
        /// Cancels the rotate-back started in OnEndDrag and snaps rotation to zero; like
        /// CompletePunch, it kills every tween on the rect.
        /// </summary>
        public void CompleteDropRotation()
        {
            if (!_rect)
            {
                return;
            }

            _rect.DOKill();
            _rect.localEulerAngles = Vector3.zero;
        }

        /// <summary>
        /// Scale recorded in Awake; SetScale, CompletePunch and the punch's settle step all return
        /// to it, which undoes OnHeldDown's growth.
        /// </summary>
        Vector3 _originalScale;
        /// <summary>
        /// Parent ribbon found in Awake; most handlers dereference it, so the tile must sit under a
        /// StageRibbonPanelController.
        /// </summary>
        StageRibbonPanelController _ribbonController;

        [SerializeField]
        Button _tileButton;
        public Button TileButton => _tileButton;

        [SerializeField]
        Button _removeButton;

        [SerializeField]
        RectTransform _removeButtonRect;

        [SerializeField]
        Button _duplicateButton;

        [Header("Tile Border")]
        [SerializeField]
        SVGImage _borderImage;
        [SerializeField]
        SVGAsset _selectedBorder, _unselectedBorder;

        [Header("Number Border")]
        [SerializeField]
        SVGImage _numberImage;
        [SerializeField]
        SVGAsset _numberSelectedBorder, _numberUnselectedBorder;
        [SerializeField]
        GameObject _numberPanel;

        [SerializeField]
        Image _shadowImage;

        [Header("Colors")]
        [SerializeField]
        StyleColor _selectedStyleColor;
        [SerializeField]
        Color _selectedColor;
        [SerializeField]
        Color _deselectedColor;
        [SerializeField]
        Color _numberDeselectedColor;

        [Space]
        [SerializeField]
        JigButton _jigButton;

        [SerializeField]
        float _shadowFadeDuration = 0.35f;

        [SerializeField]
        float _scaleDuration = 0.2f;

        [SerializeField]
        float _multiSelectedAlpha = 0.5f;

        /// <summary>
        /// Size the tile grows to in DoScale; Awake starts that tween only when the current size
        /// differs.
        /// </summary>
        [SerializeField]
        Vector2 _targetSize;

        [SerializeField]
        TextMeshProUGUI _text;

        /// <summary>
        /// Scaled up on hover and dimmed through SetThumbnailAlpha when the step is past the plan
        /// limit.
        /// </summary>
        public Image StepThumbnail;

        /// <summary>
        /// Thumbnail alpha used for locked steps; unlocked steps get full alpha.
        /// </summary>
        [SerializeField]
        float _thumbnailPreviewAlpha = 0.6f;

        [SerializeField]
        bool _isSelected;
        /// <summary>
        /// Set by the selection methods; ApplyTheme checks the highlight flag first so a theme
        /// change keeps the secondary highlight color.
        /// </summary>
        bool _isMultiSelected, _isAnimationGroupStepHighlight;
        [SerializeField]
        bool _isDragging;
        /// <summary>
        /// Armed by OnLongPressed on touch devices and consumed by OnBeginDrag; OnPointerDown and
        /// OnPressUp clear it so an old long press cannot start a reorder on a later drag.
        /// </summary>
        bool _isReorderDragTriggered;

        /// <summary>
        /// Mirrors the Remove flag; OnBeginDrag starts a reorder only while it is true, so tiles
        /// can be reordered only while showing the remove button.
        /// </summary>
        [SerializeField]
        bool _isRemovingMode;

        // Captured at OnPointerDown so direct manipulation can use the original press
        // position/camera when OnBeginDrag replaces the drag seed with an offset position.
        Vector2 _pressScreenPosition;
        Camera _pressEventCamera;
        /// <summary>
        /// Horizontal distance of the press from the rect's pivot in local units, or 0 when the
        /// screen point cannot be mapped onto the rect.
        /// </summary>
        float _pressPointerOffsetFromCentre;
        public Vector2 PressScreenPosition => _pressScreenPosition;
        public Camera PressEventCamera => _pressEventCamera;
        public float PressPointerOffsetFromCentre => _pressPointerOffsetFromCentre;

        [Header("Preview Gate")]
        [SerializeField]
        Tooltip _previewGateIndicator;
        [SerializeField]
        Color _numberPreviewColor;

        [Header("Custom Viewpoint")]
        [SerializeField]
        GameObject _customViewpointIndicator;

        [Header("Remove State Punch")]
        [SerializeField]
        AnimationCurve _punchSettleCurve = new AnimationCurve(
            new Keyframe(0f, 0f, 0f, 2.5f),
            new Keyframe(0.75f, 1.03f, 0.3f, 0f),
            new Keyframe(1f, 1f, -0.2f, 0f));
        /// <summary>
        /// Fraction added at the punch peak; 0.1 gives 1.1 times the original scale.
        /// </summary>
        [SerializeField]
        float _punchPeakScale = 0.1f;
        [SerializeField]
        float _punchRiseTime = 0.1f;
        [SerializeField]
        float _punchSettleTime = 0.45f;

        [Header("Hover Lift")]
        [SerializeField]
        float _hoverLiftAmount = 4f;
        [SerializeField]
        float _hoverLiftDuration = 0.15f;
        [SerializeField]
        float _thumbnailHoverScale = 1.08f;
        [SerializeField]
        float _thumbnailHoverDuration = 0.1f;

        [Header("Drag Tilt")]
        [SerializeField]
        float _maxTiltAngle = 8f;
        /// <summary>
        /// Drag speed, in anchored units per second, at which tilt reaches _maxTiltAngle; slower
        /// drags tilt in proportion.
        /// </summary>
        [SerializeField]
        float _maxTiltSpeed = 800f;
        [SerializeField]
        float _tiltSmoothSpeed = 10f;

        [Header("Device settings")]
        [SerializeField]
        float _removeButtonSize_IPAD = 60f;

        [SerializeField]
        float _removeButtonSize_IPHONE = 80f;

        [Header("Indicator CanvasGroups")]
        [SerializeField]
        CanvasGroup _removeButtonCanvasGroup;

        [SerializeField]
        CanvasGroup _duplicateButtonCanvasGroup;

        /// <summary>
        /// Bit flags; SetState replaces the whole set, AddState and RemoveState change single bits
        /// through it.
        /// </summary>
        TileState _currentState;
        /// <summary>
        /// Ribbon index at drag start, compared with the drop index in OnEndDrag.
        /// </summary>
        int _siblingPlacement;
        bool _isHovering;
        /// <summary>
        /// Decided once in Awake; off desktop, a reorder needs a long press and indicator fades are
        /// skipped.
        /// </summary>
        bool _isDesktop;
        private bool RequiresLongPressForReorder => !_isDesktop;

        private float _currentTiltAngle;
        private float _previousDragX;

        /// <summary>
        /// Raised only when a reorder drag really starts or ends, not for drags forwarded to the
        /// ScrollRect; OnDestroy clears both.
        /// </summary>
        public System.Action OnEnteredDragMode;
        public System.Action OnExitedDragMode;

        void Awake()
        {
            _rect = GetComponent<RectTransform>();
            _isDesktop = GameManager.Instance.CurrentDevice == DeviceCategory.Desktop;

            // DoScale runs before _ribbonController is assigned; this works because the controller
            // is only read in the tween's completion callback, after Awake has finished.
            if (_rect.sizeDelta != _targetSize)
            {
                DoScale();
            }

            _ribbonController = GetComponentInParent<StageRibbonPanelController>();
            _originalScale = _rect.localScale;

            _tileButton.onClick.AddListener(OnShortPressed);

            // A tile created while the ribbon is already removing tiles starts with the Remove
            // flag, without the punch, so it does not bounce on appearance.
            if (_ribbonController.IsRemovingTile)
            {
                AddState(TileState.Remove, punch: false);
            }

            // Not animated, so on desktop the hidden indicators start at alpha 0 instead of fading
            // out.
            RefreshIndicatorVisibility(animate: false);
        }

        /// <summary>
        /// Does work only during a reorder drag: the ribbon reacts to the tile's position, the
        /// ribbon pans when the tile nears a viewport edge, and the tile tilts with its horizontal
        /// speed.
        /// </summary>
        void Update()
        {
            if (_isDragging)
            {
                _ribbonController.DragTileOverRibbon(this);

                // ---------------------------------------------------------
                // OVER-DRAG AUTO-PAN
                // ---------------------------------------------------------

                float halfTileWidth = _rect.rect.size.x * 0.5f * UIController.CanvasScaleFactor;

                // Get Viewport Bounds in Screen Pixels
                // viewport.offsetMin.x = Distance from Left Edge to Left of Mask (Usually negative, e.g. -100)
                float leftEdge = _ribbonController.ScrollRect.viewport.offsetMin.x * UIController.CanvasScaleFactor;

                // viewport.offsetMax.x = Distance from Right Edge to Right of Mask (Usually positive, e.g. 100)
                float rightEdge = Screen.width + (_ribbonController.ScrollRect.viewport.offsetMax.x * UIController.CanvasScaleFactor);

                // Use the anchored position relative to parent (RibbonContent Left=0)
                float tilePos = _rect.anchoredPosition.x * UIController.CanvasScaleFactor;

                // Half the tile width as a fraction of screen width; it scales the pan step so
                // pushing further past the edge pans faster. Example: a 200-pixel tile on a
                // 2000-pixel screen gives 0.05; 50 pixels past the threshold with OverDragSpeed 1
                // at 60 fps moves the scrollbar by 1 × (1/60) × (0.05 × 50) ≈ 0.042 per frame.
                float halfCanvasWidth = (halfTileWidth / Screen.width);
                // Thresholds are the viewport edges moved inward by half a tile, so panning starts
                // once the tile's pivot comes within half a tile width of an edge.
                if (tilePos < leftEdge + halfTileWidth)
                {
                    // Pass the distance, not the converted value
                    _ribbonController.ScrollRect.horizontalScrollbar.value -= _ribbonController.OverDragSpeed * Time.deltaTime * (halfCanvasWidth * ((leftEdge + halfTileWidth) - tilePos));
                }
                else if (tilePos > rightEdge - halfTileWidth)
                {
                    _ribbonController.ScrollRect.horizontalScrollbar.value += _ribbonController.OverDragSpeed * Time.deltaTime * (halfCanvasWidth * (tilePos - (rightEdge - halfTileWidth)));
                }

                // --- Tilt Logic ---
                float currentSpeed = (_rect.anchoredPosition.x - _previousDragX) / Time.deltaTime;
                _previousDragX = _rect.anchoredPosition.x;

                // The minus sign tilts against the direction of motion. Example with the defaults:
                // moving right at 400 units/s gives −(400/800) × 8 = −4 degrees, and any speed of
                // 800 or more is capped at ±8.
                float targetTilt = -Mathf.Clamp(currentSpeed / _maxTiltSpeed, -1f, 1f) * _maxTiltAngle;
                // Eases toward the target rather than snapping, so per-frame speed jitter does not
                // shake the tile.
                _currentTiltAngle = Mathf.Lerp(_currentTiltAngle, targetTilt, Time.deltaTime * _tiltSmoothSpeed);

                _rect.localEulerAngles = new Vector3(0f, 0f, _currentTiltAngle);
            }
        }

        /// <summary>
        /// Grows the tile to _targetSize and, when done, scrolls the ribbon to its right end
        /// (normalized x = 1) over 0.55 seconds.
        /// </summary>
        public void DoScale()
        {
            _rect.DOSizeDelta(_targetSize, _scaleDuration)
                .OnComplete(() =>
                {
                    _ribbonController.ScrollRect.DONormalizedPos(Vector2.right, 0.55f);
                });
        }

        /// <summary>
        /// Replaces the whole flag set and syncs each indicator with it: Lock shows the preview
        /// gate, Remove shows both the remove and duplicate buttons and sets _isRemovingMode, and
        /// CustomViewpoint shows its indicator.
        /// </summary>
        public void SetState(TileState state, bool punch = true)
        {
            _currentState = state; // Overwrite

            bool showLock = (_currentState & TileState.Lock) != 0;
            if (_previewGateIndicator != null)
                _previewGateIndicator.gameObject.SetActive(showLock);

            bool showRemove = (_currentState & TileState.Remove) != 0;
            if (_removeButton != null)
            {
                _removeButton.gameObject.SetActive(showRemove);
                _isRemovingMode = showRemove;

                // Punches only when asked and when no tween already targets the rect, so repeated
                // calls do not stack scale sequences. SetTarget(_rect) lets IsTweening and DOKill
                // on the rect find the sequence.
                if (showRemove && punch && !DOTween.IsTweening(_rect))
                {
                    var peakScale = _originalScale * (1f + _punchPeakScale);
                    DOTween.Sequence()
                        .Append(_rect.DOScale(peakScale, _punchRiseTime).SetEase(Ease.OutQuad))
                        .Append(_rect.DOScale(_originalScale, _punchSettleTime).SetEase(_punchSettleCurve))
                        .SetTarget(_rect);
                }
            }
            if (_duplicateButton != null)
                _duplicateButton.gameObject.SetActive(showRemove);
            bool showCustomViewpoint = (_currentState & TileState.CustomViewpoint) != 0;
            if (_customViewpointIndicator != null)
                _customViewpointIndicator.SetActive(showCustomViewpoint);

            RefreshIndicatorVisibility(animate: false);
        }

        /// <summary>
        /// ORs the bits into the current set, e.g. adding Lock while Remove is set keeps both.
        /// </summary>
        public void AddState(TileState state, bool punch = true)
        {
            SetState(_currentState | state, punch);
        }

        /// <summary>
        /// Clears only the given bits and never punches.
        /// </summary>
        public void RemoveState(TileState state)
        {
            SetState(_currentState & ~state, punch: false);
        }

        /// <summary>
        /// True if any bit of the mask is set, not necessarily all of them.
        /// </summary>
        public bool HasState(TileState state) => (_currentState & state) != 0;

        /// <summary>
        /// The drag goes to the ScrollRect unless the tile is in remove mode, no multi-selection is
        /// active, and either the device is desktop or a long press has armed the reorder.
        /// </summary>
        public void OnBeginDrag(PointerEventData eventData)
        {
            // Reorder drags require long press on touch, but pointer-down direct manipulation
            // can still route through the same drag-start lifecycle without entering reorder mode.
            if (!_isRemovingMode || _ribbonController.StepSelection.IsMultiSelecting || (RequiresLongPressForReorder && !_isReorderDragTriggered))
            {
                _ribbonController.ScrollRect.OnBeginDrag(eventData);
                return;
            }
            // Consumed here so the next drag needs a new long press.
            _isReorderDragTriggered = false;

            // Index before the tile leaves the layout; OnEndDrag compares the drop index with it.
            _siblingPlacement = _ribbonController.Buttons.IndexOf(this);

            OnEnteredDragMode?.Invoke();

            _isDragging = true;
            _previousDragX = _rect.anchoredPosition.x;
            _currentTiltAngle = 0f;

            // Cancels any hover lift so the dragged visuals sit at the rect's origin.
            _visualRoot.DOKill();
            _visualRoot.anchoredPosition = Vector2.zero;
            _isHovering = false;
            RefreshIndicatorVisibility(animate: false);

            _jigButton.interactable = false;
            _ribbonController.DestroyTransitionHandles();
            // Uses the position, camera and offset saved at press time rather than this event's
            // data.
            _ribbonController.ScrollTileUnderPointer(
                this,
                _pressScreenPosition,
                _pressEventCamera,
                _pressPointerOffsetFromCentre);
            _ribbonController.PreparePlaceholderForDraggedTile(_siblingPlacement);
            SetScale();

            // Reparenting to the ribbon root takes the tile out of the scrolling content. With
            // both anchors at the bottom-left corner, OnDrag can set anchoredPosition straight
            // from screen pixels divided by the canvas scale.
            transform.SetParent(_ribbonController.transform);

            _rect.anchorMax = new Vector2(0f, 0f);
            _rect.anchorMin = new Vector2(0f, 0f);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!_isDragging)
            {
                _ribbonController.ScrollRect.OnDrag(eventData);
                return;
            }

            // Example: with canvas scale 2, a mouse at (800, 300) pixels puts the pivot at (400,
            // 150) units from the bottom-left anchor.
            _rect.anchoredPosition = new Vector2(Input.mousePosition.x, Input.mousePosition.y) * (1f / UIController.CanvasScaleFactor);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (!_isDragging)
            {
                _ribbonController.ScrollRect.OnEndDrag(eventData);
                return;
            }

            OnExitedDragMode?.Invoke();

            _isDragging = false;
            // Eases any drag tilt back to upright over 0.3 seconds; CompleteDropRotation can cut
            // this short.
            _rect.DOLocalRotate(Vector3.zero, 0.3f);

            _jigButton.interactable = true;
            // The ribbon returns the tile's new index; if it equals the start index the tile was
            // dropped in place, and saving and analytics are skipped.
            var insertPosition = _ribbonController.InsertTileAtCurrentPosition(this);

            // Only update stage positions when there is an actual change in the tile's position.
            if (insertPosition != _siblingPlacement)
            {
                // Order matters: the current stage is saved, the stage at the old index is made
                // current, then MoveStages moves it to the drop index.
                StageManager.Instance.SaveCurrentStage();
                StageManager.Instance.SetCurrentStage(_siblingPlacement, false, false, true, true);
                StageManager.Instance.MoveStages(insertPosition);
                JigAnalytics.LogStageTileDragged();
            }

            _ribbonController.ScrollTileUnderPointer(this, eventData.position, eventData.pressEventCamera);
            _ribbonController.RefreshAnimationGroupPositions();
        }

        /// <summary>
        /// Undoes any growth from OnHeldDown and disarms the long-press reorder.
        /// </summary>
        public void OnPressUp()
        {
            _isReorderDragTriggered = false;
            SetScale();
        }

        /// <summary>
        /// Each call multiplies the scale by 1.001, so the growth only becomes visible across
        /// repeated calls; SetScale undoes it. Like a long press, it is skipped with fewer than two
        /// tiles or during the tutorial.
        /// </summary>
        public void OnHeldDown()
        {
            if (_ribbonController.Buttons.Count < 2 || UIController.Instance.TutoController.IsTutorial)
            {
                return;
            }

            _rect.localScale *= 1.001f;
        }

        /// <summary>
        /// Ignored with fewer than two tiles, in AR or during the tutorial. On touch it arms the
        /// reorder for the next OnBeginDrag; on desktop the flag stays false because no long press
        /// is needed there. Then the ribbon enters edit mode with this tile.
        /// </summary>
        public void OnLongPressed()
        {
            if (_ribbonController.Buttons.Count < 2 || GameManager.Instance.IsAR || UIController.Instance.TutoController.IsTutorial)
            {
                return;
            }

            SetScale();
            _isReorderDragTriggered = RequiresLongPressForReorder;
            _ribbonController.SetEditMode(true, this);
            JigAnalytics.LogStepTileLongPressed();
        }

        /// <summary>
        /// Wired to the tile button in Awake; the ribbon decides what a tap does.
        /// </summary>
        void OnShortPressed()
        {
            _ribbonController.OnStepTilePressed(this);
        }

        /// <summary>
        /// Swaps both SVG border assets and fades their colors over 0.2 seconds. Killing earlier
        /// color tweens first stops an older fade, such as one from DoPunchBorderColor, from
        /// overwriting the new color.
        /// </summary>
        void SetBorder(bool selected)
        {
            _borderImage.DOKill();
            _numberImage.DOKill();

            _borderImage.DOColor(selected ? _selectedColor : _deselectedColor, 0.2f);
            _borderImage.vectorGraphics = selected ? _selectedBorder : _unselectedBorder;

            _numberImage.DOColor(selected ? _selectedColor : _deselectedColor, 0.2f);
            _numberImage.vectorGraphics = selected ? _numberSelectedBorder : _numberUnselectedBorder;
        }

        /// <summary>
        /// Same as the selected border but in a caller-chosen color; used for multi-select and the
        /// animation-group highlight.
        /// </summary>
        void SetSelectedBorderColor(Color color)
        {
            _borderImage.DOKill();
            _numberImage.DOKill();

            _borderImage.DOColor(color, 0.2f);
            _borderImage.vectorGraphics = _selectedBorder;

            _numberImage.DOColor(color, 0.2f);
            _numberImage.vectorGraphics = _numberSelectedBorder;
        }

        /// <summary>
        /// Selected color at _multiSelectedAlpha (0.5 by default), so multi-selected tiles look
        /// fainter than the main selection.
        /// </summary>
        Color GetMultiSelectedColor()
        {
            return _selectedColor.DuplicateWithAlpha(_multiSelectedAlpha);
        }

        Color GetAnimationGroupStepHighlightColor()
        {
            return JigUIStyle.Active.GetBrandColor(BrandColor.ColorBrandSecondary);
        }

        public void SetBorderColor() => SetBorderColor(_isSelected);

        /// <summary>
        /// Fades colors only and keeps the current SVG assets; unlike SetBorder, it does not stop
        /// running color tweens first.
        /// </summary>
        public void SetBorderColor(bool selected)
        {
            _borderImage.DOColor(selected ? _selectedColor : _deselectedColor, 0.2f);
            _numberImage.DOColor(selected ? _selectedColor : _deselectedColor, 0.2f);
        }

        /// <summary>
        /// Shows the color at once, then fades the tile border back to the deselected color after
        /// the delay; with the defaults it holds 1 second and fades over 0.5. The number border is
        /// left unchanged.
        /// </summary>
        public void DoPunchBorderColor(Color color, float duration = 0.5f, float delay = 1f)
        {
            _borderImage.DOKill();
            _borderImage.color = color;
            _borderImage.DOColor(_deselectedColor, duration).SetDelay(delay);
        }

        void SetScale()
        {
            _rect.localScale = _originalScale;
        }

        public void Select()
        {
            _isSelected = true;
            _isAnimationGroupStepHighlight = false;
            SetBorder(selected: true);
            _text.color = _selectedColor;
        }

        public void SelectAsAnimationGroupStepHighlight()
        {
            _isSelected = true;
            _isMultiSelected = false;
            _isAnimationGroupStepHighlight = true;

            var color = GetAnimationGroupStepHighlightColor();
            SetSelectedBorderColor(color);
            _text.color = color;
        }

        public void Deselect()
        {
            _isSelected = false;
            _isMultiSelected = false;
            _isAnimationGroupStepHighlight = false;
            SetBorder(selected: false);
            // A deselected step past the plan limit keeps the preview color on its number, so the
            // lock stays noticeable.
            _text.color = _previewGateIndicator != null && _previewGateIndicator.isActiveAndEnabled ? _numberPreviewColor : _numberDeselectedColor;
        }

        public void MultiSelect()
        {
            _isMultiSelected = true;
            _isSelected = false;
            _isAnimationGroupStepHighlight = false;

            var color = GetMultiSelectedColor();
            SetSelectedBorderColor(color);
            _text.color = color;
        }

        /// <summary>
        /// Looks up this tile's index at click time, because reorders and deletions shift indices.
        /// </summary>
        public void OnDuplicateClicked()
        {
            if (_ribbonController == null)
            {
                return;
            }

            _ribbonController.DuplicateStageAtIndex(_ribbonController.Buttons.IndexOf(this));
        }

        /// <summary>
        /// Clears Remove first so the buttons hide; the last remaining tile is never deleted. With
        /// exactly two tiles, edit mode is turned off because only one will remain.
        /// </summary>
        public void OnDeleteButtonClicked()
        {
            RemoveState(TileState.Remove);

            if (_ribbonController.Buttons.Count < 2)
            {
                return;
            }

            if (_ribbonController.Buttons.Count == 2)
            {
                _ribbonController.SetEditMode(false);
            }

            _shadowImage.gameObject.SetActive(false);
            // Fades every graphic in the number panel so the label vanishes before the tile
            // shrinks.
            var panelGraphics = _numberPanel.GetComponentsInChildren<UnityEngine.UI.Graphic>();
            foreach (var graphic in panelGraphics)
            {
                graphic.DOFade(0f, 0.1f);
            }

            // Show the post-delete preview immediately, but wait until the tile is actually removed
            // before closing any group gap or growing a neighbor in.
            _ribbonController.PreviewAnimationGroupsAfterDelete(_ribbonController.Buttons.IndexOf(this));
            // Shrinking to zero size over 0.35 seconds closes the gap gradually; the stage itself
            // is deleted only when the tween completes.
            _rect.DOSizeDelta(Vector2.zero, 0.35f).OnUpdate(() =>
            {
                // Deleting a tile can shift remaining tiles without selection events, so refresh
                // group positions while the size tween is already driving ribbon layout.
                _ribbonController.RefreshAnimationGroupPositions();
            }).OnComplete(() =>
            {
                _ribbonController.DeleteStage(gameObject);
            });
        }

        /// <summary>
        /// Finds stage data by this tile's ribbon index, with a bounds check, and does nothing
        /// unless that stage has an active viewpoint. If the tile is not the current stage, its
        /// click handler runs first, as if the tile had been tapped.
        /// </summary>
        public void OnViewpointButtonClicked()
        {
            int index = _ribbonController.Buttons.IndexOf(this);
            StageData data = null;
            if (StageManager.Instance.Stages.Count > index && index != -1)
                data = StageManager.Instance.Stages[index];

            if (data == null || !data.IsViewpointActive())
                return;

            if (index != StageManager.Instance.CurrentStageIndex)
                _tileButton.onClick?.Invoke();

            // The texture captured at the viewpoint is passed to the properties panel's preview.
            ViewpointManager.Instance.MoveToViewpointAndCapture(data, 2f, onTextureCaptured: (texture) =>
            {
                UIController.Instance.MainCanvasController.WorkspaceController.PropertiesPanel.RefreshViewpointPreview(texture);
            });
        }

        /// <summary>
        /// Ignored while this or any tile is being dragged, so tiles passing under a dragged tile
        /// do not lift.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            if (_isDragging || (_ribbonController?.IsTileBeingDragged ?? false)) return;
            _isHovering = true;

            // Kill any tweens still running from a prior transition-handle hover, since the
            // handles share this tile's Image and visualRoot and would otherwise fight the
            // mouse-over tween below.
            StepThumbnail.transform.DOKill();
            _visualRoot.DOKill();

            // With the defaults, the thumbnail grows to 1.08 and the content lifts 4 units;
            // OnPointerExit reverses both.
            StepThumbnail.transform.DOScale(Vector3.one * _thumbnailHoverScale, _thumbnailHoverDuration);
            _visualRoot.DOAnchorPosY(_hoverLiftAmount, _hoverLiftDuration);

            RefreshIndicatorVisibility(animate: true);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (_isDragging || (_ribbonController?.IsTileBeingDragged ?? false)) return;
            _isHovering = false;

            // Kill any tweens still running from a prior transition-handle hover, since the
            // handles share this tile's Image and visualRoot and would otherwise fight the
            // mouse-out tween below (see OnPointerEnter).
            StepThumbnail.transform.DOKill();
            _visualRoot.DOKill();

            StepThumbnail.transform.DOScale(Vector3.one, _thumbnailHoverDuration);
            _visualRoot.DOAnchorPosY(0f, _hoverLiftDuration);

            RefreshIndicatorVisibility(animate: true);
        }

        /// <summary>
        /// Reads the selected color again from the new theme, then recolors for the current flags:
        /// the group highlight wins; otherwise the text is recolored only when selected and the
        /// borders fade to the selected or deselected color.
        /// </summary>
        public void ApplyTheme(JigUIStyle theme)
        {
            _selectedColor = theme.GetColor(_selectedStyleColor);

            if (_isAnimationGroupStepHighlight)
            {
                var color = GetAnimationGroupStepHighlightColor();
                _text.color = color;
                // This intentionally overrides _selectedColor. SelectAsAnimationGroupStepHighlight
                // assigns the secondary color above, so theme reapplication should keep that
                // border/number highlight instead of falling back to the ordinary selected state.
                SetSelectedBorderColor(color);
                return;
            }
            if (_isSelected)
                _text.color = _selectedColor;
            SetBorderColor(_isSelected);
        }

        /// <summary>
        /// Shows the step number and, when the tenant has a step limit, locks steps beyond it.
        /// Example with ViewJigStepMax 3: step 4 gets Lock, thumbnail alpha 0.6 and the warning
        /// text, while step 3 clears Lock and gets full alpha.
        /// </summary>
        public void SetDisplayNumberAndPreviewState(int stepNumber)
        {
            _text.text = stepNumber.ToString();

            var subscription = AccountManager.Instance.CurrentTenant;
            if (subscription.HasMaxStepLimit)
            {
                var maxSteps = AccountManager.Instance.CurrentTenant.Subscription.ViewJigStepMax;
                if (stepNumber > maxSteps)
                {
                    AddState(TileState.Lock, punch: false);
                    SetThumbnailAlpha(_thumbnailPreviewAlpha);
                    _previewGateIndicator.SetText(GetPreviewLimitWarningText());
                    return;
                }
            }

            RemoveState(TileState.Lock);
            SetThumbnailAlpha(1f);
        }

        public void SetCustomViewpointState(bool hasViewpointOnStage)
        {
            // Added without a punch, so refreshing viewpoint state never bounces the tile.
            if (hasViewpointOnStage) AddState(TileState.CustomViewpoint, punch: false); else RemoveState(TileState.CustomViewpoint);
        }

        void SetThumbnailAlpha(float alpha)
        {
            var color = StepThumbnail.color;
            color.a = alpha;
            StepThumbnail.color = color;
        }

        /// <summary>
        /// Builds the lock tooltip text; 3 is used when the account manager or tenant is missing.
        /// </summary>
        string GetPreviewLimitWarningText()
        {
            return "Your current plan limits Jigs to "
                + $"{AccountManager.Instance?.CurrentTenant?.Subscription.ViewJigStepMax ?? 3} steps. "
                + "This step won't be visible to others.";
        }
        
        /// <summary>
        /// Runs before any drag, so every drag starts with fresh press data and a disarmed long
        /// press.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData)
        {
            _isReorderDragTriggered = false;

            _pressScreenPosition = eventData.position;
            _pressEventCamera = eventData.pressEventCamera;
            // Only x is kept; the offset is 0 if the screen point cannot be mapped onto the rect's
            // plane.
            _pressPointerOffsetFromCentre = RectTransformUtility.ScreenPointToLocalPointInRectangle(
                Rect,
                eventData.position,
                eventData.pressEventCamera,
                out var local) ? local.x : 0f;
        }

        /// <summary>
        /// Inside a multi-selection, offers Delete for all selected stages, with Create Animation
        /// placed first when the selected range is eligible; otherwise offers Duplicate and Delete
        /// for this tile alone. Example: tiles 2 to 4 selected and eligible gives [Create
        /// Animation, Delete].
        /// </summary>
        public ContextOption[] GetOptions()
        {
            var selection = _ribbonController.StepSelection;
            int myIndex = _ribbonController.Buttons.IndexOf(this);
            bool isMultiSelected = selection.HasMultiSelection && selection.MultiSelectedIndices.Contains(myIndex);
            bool canCreateSelectedGroup = false;

            if (isMultiSelected)
            {
                // Any missing link in the data chain gives null groups, which are passed on to the
                // eligibility check as null.
                var animationGroups = DataManager.Instance != null ? DataManager.Instance.JigData?.JigStageData?.AnimationGroups : null;
                canCreateSelectedGroup = AnimationGroupCreationEligibility.EvaluateRange(
                        selection.SelectionMin,
                        selection.SelectionMax,
                        StageManager.Instance.StageCount,
                        animationGroups).CanCreate;
            }

            if (isMultiSelected)
            {
                // Sized to 2 or 1 and filled in order, so Delete is always the last option.
                var options = new ContextOption[canCreateSelectedGroup ? 2 : 1];
                int optionIndex = 0;
                if (canCreateSelectedGroup)
                {
                    options[optionIndex++] = new ContextOption("Create Animation", _ribbonController.CreateAnimationGroupForSelection);
                }
                options[optionIndex] = new ContextOption("Delete", () => _ribbonController.DeleteSelectedStages());
                return options;
            }

            return new[]
            {
                new ContextOption("Duplicate", OnDuplicateClicked),
                new ContextOption("Delete", OnDeleteButtonClicked)
            };
        }

        /// <summary>
        /// Desktop only: the remove and duplicate buttons are visible only while the pointer is
        /// over the tile. On touch devices their canvas groups are never changed here.
        /// </summary>
        void RefreshIndicatorVisibility(bool animate)
        {
            if (!_isDesktop)
            {
                return;
            }

            float targetAlpha = _isHovering ? 1f : 0f;
            ApplyIndicatorCanvasGroup(_removeButtonCanvasGroup, _removeButton != null && _removeButton.gameObject.activeSelf, targetAlpha, animate);
            ApplyIndicatorCanvasGroup(_duplicateButtonCanvasGroup, _duplicateButton != null && _duplicateButton.gameObject.activeSelf, targetAlpha, animate);
        }

        void ApplyIndicatorCanvasGroup(CanvasGroup canvasGroup, bool isActive, float targetAlpha, bool animate)
        {
            // Missing groups and hidden buttons are skipped, so their alpha and raycast state stay
            // as they are.
            if (canvasGroup == null || !isActive)
            {
                return;
            }

            // Block raycasts only on the currently visible button. After the fade-out
            // tween kills, blocksRaycasts is false even while alpha is still decaying,
            // so the button never eats the press that starts the next tile's drag.
            canvasGroup.blocksRaycasts = _isHovering;

            canvasGroup.DOKill();
            if (animate)
            {
                canvasGroup.DOFade(targetAlpha, _hoverLiftDuration);
            }
            else
            {
                canvasGroup.alpha = targetAlpha;
            }
        }

        /// <summary>
        /// Drops the drag-mode subscribers so they are not kept referenced or called after the tile
        /// is gone.
        /// </summary>
        public void OnDestroy()
        {
            OnEnteredDragMode = null;
            OnExitedDragMode = null;
        }
    }
}
