/*
 * Shows a scene element's current stage description as a screen-space label, tied to the element
 * by a line and a dot. Each LateUpdate it fades out when the anchor leaves the screen, sizes its
 * collider to the label rect, and refreshes the border and line width. It then places the panel in
 * one of two ways: by handing itself to the description canvas controller's ComputeCentralized, or
 * by its own SetPanelPosition, which offsets the panel from the anchor, clamps it inside the UI
 * chrome and pushes it away from overlapping panels. Visibility runs through DOTween fades on a
 * CanvasGroup, and a fade-out with killOnEnd asks the element to destroy the panel. In centralized
 * mode the panel stays transparent until ApplyCentralizedPosition first places it;
 * InvalidatePlacement resets that on enable, disable, stage change and fade-out.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using System.Collections;
using System;
using System.Linq;
using SVGImporter;
using System.Collections.Generic;

namespace QuanoRen.UI
{
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(BoxCollider))]
    public class DescriptionPanelController : JigBase
    {
        /// <summary>
        /// Offset along each screen axis, before canvas scaling, from the anchor's screen point to
        /// the panel in SetPanelPosition; in CalculateDesiredPlacement it is the length of a
        /// normalized diagonal instead.
        /// </summary>
        public float                        LabelOffset = 250f;
                    
        /// <summary>
        /// Added to or taken from the vertical offset on each trigger-stay call while touching
        /// another panel; only used when centralized placement is off.
        /// </summary>
        [SerializeField] private float      _moveSpeed = 2.5f;
        /// <summary>
        /// Gap kept between the panel and the UI edges by ClampPositionWithinScreen; multiplied by
        /// the canvas scale factor once in Start.
        /// </summary>
        [SerializeField] private float      _borderSpacing = 5f;
        [SerializeField] private float      _clashCheckInterval = 0.1f; // seconds between collider‐overlap checks
        private float                       _lastClashCheckTime = -1f;  // initialized so first check runs immediately
        /// <summary>
        /// Each frame the panel moves a fraction Clamp01(unscaledDeltaTime * 4) of the remaining
        /// distance, e.g. about 0.067 of it at 60 fps.
        /// </summary>
        private const float POSITION_LERP_SPEED = 4f;

        [Header("Centralized placement")]
        [SerializeField] private bool       _useCentralizedPlacement = true;
        /// <summary>
        /// Dead zone for quadrant choice: the anchor counts as right of or above the anchors'
        /// centre unless it is more than this many pixels left of or below it.
        /// </summary>
        [SerializeField] private float      _movementMarginPixels = 24f;
        private const float FADE_DURATION = 0.4f;

        /// <summary>
        /// Shared across instances so each brief show reuses one wait object instead of allocating
        /// a new one.
        /// </summary>
        private static readonly WaitForSeconds _waitForTwoSeconds = new WaitForSeconds(2f);
        private static readonly Color _white = Color.white;
        public JigElement                   AnchorElement;      // The element (child or parent) this panel is attached to.
        public JigElement                   DescriptionElement; // The full JigElement with the description data (same as AnchorElement or its parent).
        /// <summary>
        /// When true, LateUpdate neither fades nor repositions the panel, but it still refreshes
        /// the line and dot endpoints.
        /// </summary>
        public bool                         IsHidden;
        
        private DescriptionCanvasController _descriptionCanvasController;
        private MainCanvasController        _mainCanvasController;
        private StageInstructionPanelController _stageInstructionPanelController;
        private StageRibbonPanelController  _stageRibbonPanelController;
        private Coroutine                   _showBrieflyCoroutine;
        public TMP_Text                     Label;
        public LineRenderer                 DescriptionLine;
        
        [SerializeField] private SVGImage   _borderImage;
        [SerializeField] private SVGAsset   _editingBorder;
        [SerializeField] private SVGAsset   _normalBorder;
        
        /// <summary>
        /// Set on the other panel by OnTriggerStay when both sit at the same height, so only one of
        /// the pair moves; cleared at the end of every SetPanelPosition.
        /// </summary>
        public bool                     IsColliding;
        public bool                     IsVisible { get; private set; }
        /// <summary>
        /// Vertical screen offset built up from trigger overlaps, added to y in SetPanelPosition
        /// and reset to zero when BaseClashes is empty.
        /// </summary>
        private float                   _offset = 0;
        /// <summary>
        /// Panels whose colliders overlap this panel's predicted position, refreshed at most once
        /// per _clashCheckInterval.
        /// </summary>
        public List<GameObject>         BaseClashes = null;

        private RectTransform           _labelRect;
        private BoxCollider             _myCollider;
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private Image  _dot;

        private Tween _fadeInTween;
        private Tween _fadeOutTween;
        /// <summary>
        /// False until ApplyCentralizedPosition first snaps the panel into place; while it is
        /// false, FadeIn keeps alpha at zero.
        /// </summary>
        private bool _positionInitialized;
        private Camera _mainCamera;
        /// <summary>
        /// Last chosen quadrant signs, +1 for right or up and -1 for left or down; they start at 0
        /// until the first placement.
        /// </summary>
        private int _lastCentralDirX;
        private int _lastCentralDirY;
        #region Monobehaviour
        /// <summary>
        /// Caches the camera lazily, preferring GameManager's camera over Camera.main; Unity's null
        /// check also re-resolves it if the cached camera was destroyed.
        /// </summary>
        private Camera GetMainCamera()
        {
            if (_mainCamera == null)
            {
                _mainCamera = JigSingleton<GameManager>.Instance != null
                    ? JigSingleton<GameManager>.Instance.MainCamera
                    : Camera.main;
            }

            return _mainCamera;
        }

        private bool IsConfigured => AnchorElement != null && DescriptionElement != null;

        /// <summary>
        /// Needs a non-blank description; FadeIn and TurnOnPermanentDescription refuse to show the
        /// panel without one.
        /// </summary>
        private bool CanDisplayLabel => IsConfigured && !string.IsNullOrWhiteSpace(DescriptionElement.CurrentStageDescription);

        /// <summary>
        /// Caches components and the singleton controllers. UIController must exist and
        /// DescriptionLine must already be assigned, because sortingOrder is written here.
        /// </summary>
        public override void Awake()
        {
            base.Awake();
            _labelRect = GetComponent<RectTransform>();
            _myCollider = GetComponent<BoxCollider>();
            BaseClashes = new List<GameObject>();
            DescriptionLine.sortingOrder = 10;
            
            _descriptionCanvasController = JigSingleton<UIController>.Instance.DescriptionCanvasController;
            _mainCanvasController = JigSingleton<UIController>.Instance.MainCanvasController;
            _stageInstructionPanelController = _mainCanvasController.StageInstructionPanelController;
            _stageRibbonPanelController = _mainCanvasController.StageRibbonPanelController;
        }

        void Start()
        {
            _borderSpacing *= UIController.CanvasScaleFactor;
            
            // Forces one TextMeshPro mesh rebuild with a single placeholder character, then puts
            // the original text back unchanged.
            string tempText = Label.text;
            Label.text = "x";
            Label.ForceMeshUpdate();
            Label.text = tempText;
        }

        /// <summary>
        /// Runs in LateUpdate, so it reads anchor transforms after this frame's Update calls have
        /// moved them.
        /// </summary>
        void LateUpdate()
        {
            if (!IsConfigured) return;

            // With the anchor off screen, layout and endpoint refresh are skipped entirely, so the
            // line keeps its last endpoints.
            if (!ElementIsInView(AnchorElement.gameObject)) {
                if (!IsHidden && IsVisible) {
                    FadeOut();
                }
                return;
            } else if (!IsVisible && !IsHidden && DescriptionElement.IsDescriptionAlwaysOn && !string.IsNullOrEmpty(Label.text)) {
                FadeIn();
            }
            
            // The trigger collider matches the label rect in X and Y, with a fixed depth of 49 so
            // overlapping panels register.
            _myCollider.size = new Vector3(_labelRect.rect.width, _labelRect.rect.height, 49f);
            UpdateBorderColor();
            UpdateLineWidth();
            Vector3 anchorWorldPosition = AnchorElement.transform.position;

            // Centralized placement has its own update loop
            if (!IsHidden && _useCentralizedPlacement)
            {
                _descriptionCanvasController.ComputeCentralized(this, anchorWorldPosition);
            }
            else if (!IsHidden)
            {
                SetPanelPosition(anchorWorldPosition);
            }
            
            RefreshLineAndDotEndpoints(anchorWorldPosition);
        }
        
        /// <summary>
        /// Scales the line with screen size
        /// </summary>
        private void UpdateLineWidth()
        {
            // Width grows linearly with camera distance, so the line keeps a similar on-screen
            // thickness; e.g. distance 2 with factor 0.01 gives 0.02. AR on non-desktop devices
            // uses its own factor.
            float dist = Vector3.Distance(GetMainCamera().transform.position, AnchorElement.transform.position);
            float val;
            if (JigSingleton<GameManager>.Instance.IsAR && JigSingleton<GameManager>.Instance.CurrentDevice != DeviceCategory.Desktop)
            {
                val = dist * _descriptionCanvasController.ARLabelLineWidth;
            }
            else {
                val = dist * _descriptionCanvasController.LabelLineScalingFactor;
            }
            DescriptionLine.startWidth = val;
            DescriptionLine.endWidth = val;
        }
       #endregion
    
        #region Setup & Configuration
        /// <summary>
        /// Sets the anchor and description element for this panel, then applies description and position.
        /// </summary>
        public void SetDescriptionPanel(JigElement element)
        {
            // Text and anchor default to the same element. For a child of a single-object model
            // created at format version 9.5 or later, the anchor moves to the parent while the
            // text stays the child's.
            AnchorElement = element;
            DescriptionElement = element;

            // Old behaviour for Multi-Object models (own descriptions plus being selected when the child object gets selected)
            if (!element.IsInnerParent() && element.InnerParent != null && DataManager.JigMetaData.FormatVersionAtCreation >= 9.5f &&
                element.InnerParent.TryGetComponent(out JigElement parentJigElement) && parentJigElement.IsSingleObjectModel())
            {
                AnchorElement = parentJigElement;
            }
            
            // Replaces the line assigned in the Inspector with the LineRenderer found on the
            // Label.
            DescriptionLine = Label.GetComponent<LineRenderer>();
            SetDescriptionLabelText(DescriptionElement.CurrentStageDescription);
        }

        /// <summary>
        /// Sets the label text and turns on/off permanent description.
        /// </summary>
        public void SetDescriptionLabelText(string text)
        {
            // Links workflow
            try
            {
                // Only the first link is handled. For text containing <link="abc">, indxA skips
                // the character after '=' (7), and indxB stops one before '>' (10), giving "abc".
                // That string is registered and every occurrence of it in the text is replaced by
                // the returned id.
                if (text.Contains("<link="))
                {
                    int indxA = text.IndexOf("<link=") + "<link=".Length + 1;
                    if (text.Contains(">"))
                    {
                        int indxB = text.IndexOf(">", indxA) - 1;
                        if (indxB > indxA)
                        {
                            string link = text.Substring(indxA, indxB - indxA);
                            if (link.Length > 0)
                            {
                                int id = OpenHyperLinks.AddURL(link);
                                text = text.Replace(link, id.ToString()); // we don't display the URL here, we replace it with an ID instead.
                            }
                        }
                    }
                }
                
                Label.text = text;
            }
            catch
            {
                // Any exception during link handling falls back to showing the raw text.
                Label.text = text;
            }
            // Blank text fades the panel out and destroys it through killOnEnd.
            if (string.IsNullOrWhiteSpace(Label.text))
            {
                FadeOut(true);
            }
        }
       #endregion

       #region Collision
        /// <summary>
        /// Separation used only without centralized placement; panels are matched by name. At equal
        /// height, the first to see the contact marks the other and moves down. Otherwise the
        /// higher panel moves up and the lower one moves down, on every physics step while they
        /// overlap.
        /// </summary>
        void OnTriggerStay(Collider col)
        {
            if (_useCentralizedPlacement)
                return;
            if (col.name.Contains("DescriptionPanel"))
            {
                if (!IsColliding && transform.position.y == col.gameObject.transform.position.y)
                {
                    col.GetComponent<DescriptionPanelController>().IsColliding = true;
                    _offset -= _moveSpeed;
                }
                else if (transform.position.y > col.gameObject.transform.position.y)
                {
                    _offset += _moveSpeed;
                }
                else if (transform.position.y < col.gameObject.transform.position.y)
                {
                    _offset -= _moveSpeed;
                }
            }
        }
       #endregion

        /// <summary>
        /// Check if the element is visible in the screen
        /// </summary>
        private bool ElementIsInView(GameObject element)
        {
            // Visible means in front of the camera (z > 0), strictly inside the width, and between
            // UIController.ScreenBottom and the screen top.
            var screenPos = GetMainCamera().WorldToScreenPoint(element.transform.position);
            return screenPos.z > 0 && screenPos.x > 0 && screenPos.x < Screen.width &&
                   screenPos.y > JigSingleton<UIController>.Instance.ScreenBottom && screenPos.y < Screen.height;
        }
        
        #region Position Calculation
        /// <summary>
        /// Positions the description panel so it stays in view, and doesn't clash with others.
        /// </summary>
        public void SetPanelPosition(Vector3 position, bool immediate = false)
        {
            Vector3 screenPos = GetMainCamera().WorldToScreenPoint(position);
            // Mathf.Sign yields +1 or -1. horizontalDirection already carries it and is multiplied
            // by it again, so the sign cancels out.
            float direction = Mathf.Sign(position.z - GetMainCamera().transform.position.z);

            Vector3 horizontalDirection = screenPos.x > Screen.width * 0.51f ? Vector3.right * direction : Vector3.left * direction;
            Vector3 verticalDirection = screenPos.y > Screen.height * 0.4f ? Vector3.up : Vector3.down;
            
            // Example: on a 1000x800 screen, an anchor at (600,500) is right of 510 and above 320.
            // With LabelOffset 250 and scale 1, newPos is (850,750) before clamping.
            Vector3 newPos = screenPos + (horizontalDirection * direction + verticalDirection) * LabelOffset * UIController.CanvasScaleFactor;
            
            // Clamp in view
            if (ElementIsInView(AnchorElement.gameObject)) {
                // Clamped before the clash test, so the overlap prediction uses the spot the panel
                // can actually reach.
                newPos = ClampPositionWithinScreen(newPos);
            }

            // Check for any other nearby clashes
            if (!_useCentralizedPlacement && Time.unscaledTime - _lastClashCheckTime >= _clashCheckInterval)
            {
                _lastClashCheckTime = Time.unscaledTime;
                foreach (var element in JigSingleton<ElementManager>.Instance.JigElements) {
                    if (element.DescriptionPanelController != null && element.DescriptionPanelController.gameObject.activeInHierarchy && 
                        element.DescriptionPanelController != this &&
                        element.DescriptionPanelController.TryGetComponent(out Collider overlap)) {
                        // Evaluate whether this candidate overlaps and update the list accordingly.
                        bool willClash = WillClashWith(overlap, newPos);
                        bool alreadyTracked = BaseClashes.Contains(element.DescriptionPanelController.gameObject);
                        if (willClash && !alreadyTracked) {
                            BaseClashes.Add(element.DescriptionPanelController.gameObject);
                        }
                        else if (!willClash && alreadyTracked) {
                            BaseClashes.Remove(element.DescriptionPanelController.gameObject);
                        }
                    }
                }
            }
            // With no clashes left, the offset resets and the panel returns to its base spot.
            if (BaseClashes.Count == 0) {
                _offset = 0;
            }
            // The offset goes on after the first clamp and is clamped again, so pushing can never
            // move the panel off screen.
            if (ElementIsInView(AnchorElement.gameObject)) {
                newPos.y += _offset;
                newPos = ClampPositionWithinScreen(newPos);
            }
            
            // Writing updates
            if (!immediate) {
                float t = Mathf.Clamp01(Time.unscaledDeltaTime * POSITION_LERP_SPEED);
                transform.position = Vector3.Lerp(transform.position, newPos, t);
            }
            else
            {
                transform.position = newPos;
            }

            // Cleared on every call so OnTriggerStay decides again on the next physics step.
            IsColliding = false;
        }
        
        /// <summary>
        /// Predict whether the panel at newPos would intersect the other description's bounds.
        /// Uses the other's world bounds for physics detection while ignoring screen-space
        /// clamping and other UI offsets, which makes the reaction feel more predictive.
        /// </summary>
        private bool WillClashWith(Collider col, Vector3 newPos)
        {
            // Compares a rect of this panel's size, centred on newPos, with the other collider's
            // world bounds in X and Y. Panels are positioned in screen pixels, so both share one
            // space. Touching edges count as a clash.
            if (_labelRect == null || col == null) return false;

            // Compute half extents from current rect
            float halfWidth = _labelRect.rect.width * 0.5f + 0f;
            float halfHeight = _labelRect.rect.height * 0.5f + 0f;

            // Use collider world bounds
            Bounds otherBounds = col.bounds;

            // Rect intersection test in XY screen space
            float minX = newPos.x - halfWidth;
            float maxX = newPos.x + halfWidth;
            float minY = newPos.y - halfHeight;
            float maxY = newPos.y + halfHeight;

            if (otherBounds.min.x > maxX || otherBounds.max.x < minX) return false;
            if (otherBounds.min.y > maxY || otherBounds.max.y < minY) return false;

            return true;
        }

        /// <summary>
        /// Clamps Panel's position to the screen edges.
        /// </summary>
        private Vector3 ClampPositionWithinScreen(Vector3 position)
        {
            return ClampPositionWithinScreen(position, _labelRect.rect.width, _labelRect.rect.height);
        }

        /// <summary>
        /// Width and height are unscaled rect sizes. The left edge excludes the navigation bar, the
        /// bottom excludes the stage instruction panel's height plus its anchored y, and the top
        /// excludes the ribbon scroll rect's height; each span is scaled by the canvas factor.
        /// </summary>
        public Vector3 ClampPositionWithinScreen(Vector3 position, float width, float height)
        {
            float halfWidth = width * 0.5f;
            float halfHeight = height * 0.5f;
            float canvasScaleFactor = UIController.CanvasScaleFactor;

            float minX = (halfWidth + _mainCanvasController.NavigationBar.WidthWithOffset + _borderSpacing) * canvasScaleFactor;
            float maxX = Screen.width - (halfWidth + _borderSpacing) * canvasScaleFactor;
            float minY = (halfHeight + _borderSpacing + _stageInstructionPanelController.DeltaSizeRect.rect.height +
                          _stageInstructionPanelController.Rect.anchoredPosition.y) * canvasScaleFactor;
            float maxY = Screen.height - (halfHeight + _stageRibbonPanelController.ScrollRectTransform.rect.height +
                                          _borderSpacing) * canvasScaleFactor;
            position.x = Mathf.Clamp(position.x, minX, maxX);
            position.y = Mathf.Clamp(position.y, minY, maxY);
            return position;
        }
       #endregion

        /// <summary>
        /// Shows the label and optionally hides it after 2 seconds.
        /// </summary>
        private IEnumerator StartShowingBriefly(bool turnOff = true)
        {
            FadeIn();
            yield return _waitForTwoSeconds;
            if (turnOff)
            {
                FadeOut(true);
            }
        }

       #region Permanent Description Toggle
        /// <summary>
        /// Set the state (visible or not) of this panel.
        /// </summary>
        public void SetPermanentStageDescription(bool isOn)
        {
            // In AR, turning on also needs the labels toggle button to be on; turning off always
            // applies.
            if (isOn) {
                if (JigSingleton<GameManager>.Instance.IsAR) {
                    if (JigSingleton<UIController>.Instance.MainCanvasController.ARUIPanelController.LabelsToggleButton.IsOn) {
                        TurnOnPermanentDescription();
                    }
                }
                else {
                    TurnOnPermanentDescription();
                }
            }
            else {
                TurnOffPermanentDescription();
            }
        }

        public void TurnOnPermanentDescription()
        {
            if (!CanDisplayLabel) {
                return;
            }

            // Stops any pending brief show so its timer cannot fade out the now-permanent label.
            StopAllCoroutines();
            FadeIn();
        }

        public void TurnOffPermanentDescription()
        {
            // Turning off also destroys the panel once the fade completes.
            FadeOut(true);
        }
        #endregion

        /// <summary>
        /// Public method to show the description briefly, if the label is not set to always show.
        /// </summary>
        public void ShowDescriptionBriefly(bool turnOff = true)
        {
            // Does nothing if the panel is always-on and visible, has a blank description, or is
            // already visible.
            if (!IsConfigured) {
                return;
            }
            if (DescriptionElement.IsDescriptionAlwaysOn && IsVisible ||
                string.IsNullOrWhiteSpace(DescriptionElement.CurrentStageDescription)) return;
            if (IsVisible) return;

            // Activated first, because Unity cannot start a coroutine on an inactive object.
            gameObject.SetActive(true);
            _showBrieflyCoroutine = StartCoroutine(StartShowingBriefly(turnOff));
        }

        /// <summary>
        /// Toggles the permanent visibility of the description label.
        /// </summary>
        public void SetIsDescriptionAlwaysOn(bool isOn)
        {
            if (!IsConfigured) {
                return;
            }
            DescriptionElement.SetDescriptionAlwaysOn(isOn);
            SetPermanentStageDescription(isOn);
        }
        
        #region Fade In/Out
        /// <summary>
        /// Kills both tweens so a running fade-out cannot finish and destroy the panel. The
        /// brief-show coroutine is stopped only for always-on descriptions.
        /// </summary>
        public void FadeIn()
        {
            if (!CanDisplayLabel) {
                return;
            }

            IsVisible = true;
            _fadeInTween?.Kill();
            _fadeOutTween?.Kill();

            if (IsConfigured && DescriptionElement.IsDescriptionAlwaysOn && _showBrieflyCoroutine != null) {
                StopCoroutine(_showBrieflyCoroutine);
            }
            gameObject.SetActive(true);

            // Before the first centralized placement it only marks the panel visible at alpha 0;
            // ApplyCentralizedPosition later colours the line and starts the fade.
            if (_useCentralizedPlacement && !_positionInitialized) {
                _canvasGroup.alpha = 0f;
                return;
            }

            SetLineAndDotColor(_white);
            StartFadeInTween();
        }

        /// <summary>
        /// Skipped on inactive objects. InvalidatePlacement clears the line and dot at once, and a
        /// later fade-in waits for a fresh placement.
        /// </summary>
        public void FadeOut(bool killOnEnd = false, float duration = FADE_DURATION)
        {
            if (!gameObject.activeInHierarchy) {
                return;
            }

            IsVisible = false;
            _fadeInTween?.Kill();
            _fadeOutTween?.Kill();
            _fadeOutTween = _canvasGroup.DOFade(0f, duration).OnComplete(() =>
            {
                if (killOnEnd && IsConfigured)
                {
                    DescriptionElement.DestroyDescriptionPanel();
                }
            });
            InvalidatePlacement();
        }
        #endregion
        
        /// <summary>
        /// Update the border
        /// </summary>
        private void UpdateBorderColor()
        {
            if (!IsConfigured) {
                return;
            }

            // The editing border appears only while the "Description" tool is active and the
            // anchor is selected; the model colour applies to inner parents, the part colour
            // otherwise.
            if (JigSingleton<GameManager>.Instance.CurrentTool == "Description" && AnchorElement.IsSelected)
            {
                _borderImage.vectorGraphics = _editingBorder;
                _borderImage.color = AnchorElement.IsInnerParent() ? JigSingleton<UIController>.Instance.MainCanvasController.ToolBarController.ModelColor : JigSingleton<UIController>.Instance.MainCanvasController.ToolBarController.PartColor;
            }
            else
            {
                _borderImage.vectorGraphics = _normalBorder;
                _borderImage.color = Color.white;
            }
        }

        #region Editing events
        /// <summary>
        /// Subscribes for stage changes until OnDisable. Centralized panels start transparent,
        /// while the other mode snaps straight to its computed position.
        /// </summary>
        private void OnEnable()
        {
            EventManager.StartListening(Events.StageChanged, OnStageChanged);
            InvalidatePlacement();

            if (_useCentralizedPlacement) {
                _canvasGroup.alpha = 0f;
            }

            if (!IsConfigured) {
                return;
            }
            SetDescriptionLabelText(DescriptionElement.CurrentStageDescription);
            
            if (!_useCentralizedPlacement)
            {
                SetPanelPosition(AnchorElement.transform.position, true);
            }
        }

        private void OnDisable()
        {
            EventManager.StopListening(Events.StageChanged, OnStageChanged);
            InvalidatePlacement();
        }
        
        /// <summary>
        /// Reloads the text for the new stage, which may destroy the panel if it is blank, and
        /// forces a fresh placement.
        /// </summary>
        private void OnStageChanged(object target, object data)
        {
            if (!IsConfigured) {
                return;
            }
            SetDescriptionLabelText(DescriptionElement.CurrentStageDescription);
            InvalidatePlacement();
        }
        #endregion
        #region Centralized Placement

        /// <summary>
        /// Computes the preferred quadrant placement for this label and reports its anchor position,
        /// desired label position, and estimated screen rect.
        /// </summary>
        public bool CalculateDesiredPlacement(Vector3 anchorWorld, Vector3 anchorsScreenCenter,
            out Vector3 desiredScreenPos, out Vector3 anchorScreenPos, out Rect desiredRect)
        {
            desiredScreenPos = default;
            anchorScreenPos = default;
            desiredRect = default;

            if (_labelRect == null || AnchorElement == null)
            {
                return false;
            }

            Camera mainCam = GetMainCamera();
            anchorScreenPos = mainCam.WorldToScreenPoint(anchorWorld);
            float direction = Mathf.Sign(anchorWorld.z - mainCam.transform.position.z);

            float relativeX = anchorScreenPos.x - anchorsScreenCenter.x;
            float relativeY = anchorScreenPos.y - anchorsScreenCenter.y;
            float deadZone = _movementMarginPixels;
            int newDirX = relativeX >= -deadZone ? 1 : -1;
            int newDirY = relativeY >= -deadZone ? 1 : -1;

            if (newDirX != _lastCentralDirX)
            {
                _lastCentralDirX = newDirX;
            }

            if (newDirY != _lastCentralDirY)
            {
                _lastCentralDirY = newDirY;
            }

            Vector3 horizontalDirection = (_lastCentralDirX > 0 ? Vector3.right : Vector3.left) * direction;
            Vector3 verticalDirection = _lastCentralDirY > 0 ? Vector3.up : Vector3.down;
            float canvasScaleFactor = UIController.CanvasScaleFactor;
            Vector3 diagDir = (horizontalDirection * direction + verticalDirection).normalized;
            // The diagonal is normalized, so an offset of 250 at scale 1 up and right from
            // (500,400) gives (676.8,576.8).
            desiredScreenPos = anchorScreenPos + diagDir * LabelOffset * canvasScaleFactor;

            float w = _labelRect.rect.width * canvasScaleFactor;
            float h = _labelRect.rect.height * canvasScaleFactor;
            Vector2 pivot = _labelRect.pivot;
            // The rect's corner comes from the pivot. With pivot (0.5,0.5), w 200 and h 80, the
            // rect above starts at (576.8,536.8).
            float rectX = desiredScreenPos.x - w * pivot.x;
            float rectY = desiredScreenPos.y - h * pivot.y;
            desiredRect = new Rect(rectX, rectY, w, h);
            return true;
        }

        /// <summary>
        /// The first call after invalidation snaps the panel into place. If FadeIn was deferred, it
        /// now draws the line and dot and starts the fade; later calls lerp toward the target.
        /// </summary>
        public void ApplyCentralizedPosition(Vector3 finalScreenPos)
        {
            if (!_positionInitialized) {
                transform.position = finalScreenPos;
                _positionInitialized = true;

                if (IsVisible && IsConfigured)
                {
                    RefreshLineAndDotEndpoints(AnchorElement.transform.position);
                    SetLineAndDotColor(_white);
                    StartFadeInTween();
                }
                return;
            }

            float t = Mathf.Clamp01(Time.unscaledDeltaTime * POSITION_LERP_SPEED);
            transform.position = Vector3.Lerp(transform.position, finalScreenPos, t);
        }
        /// <summary>
        /// Clears the line and dot colour so no stale connector shows until the panel is placed
        /// again.
        /// </summary>
        private void InvalidatePlacement()
        {
            _positionInitialized = false;
            SetLineAndDotColor(Color.clear);
        }

        private void StartFadeInTween()
        {
            // Already opaque panels keep their alpha, so no redundant tween starts.
            if (_canvasGroup.alpha >= 1f) {
                return;
            }

            _fadeInTween?.Kill();
            _fadeInTween = _canvasGroup.DOFade(1f, FADE_DURATION);
        }

        private void SetLineAndDotColor(Color color)
        {
            DescriptionLine.startColor = color;
            DescriptionLine.endColor = color;
            _dot.color = color;
        }

        private void RefreshLineAndDotEndpoints(Vector3 anchorWorld)
        {
            Camera mainCam = GetMainCamera();
            // The dot sits at the anchor's screen point. ScreenToWorldPoint uses the panel's z as
            // depth; SetPanelPosition leaves that at the anchor's screen depth, so the line ends
            // about as far from the camera as the anchor.
            _dot.transform.position = mainCam.WorldToScreenPoint(anchorWorld);
            DescriptionLine.SetPosition(0, anchorWorld);
            DescriptionLine.SetPosition(1, mainCam.ScreenToWorldPoint(transform.position));
        }
        #endregion
    }
}
