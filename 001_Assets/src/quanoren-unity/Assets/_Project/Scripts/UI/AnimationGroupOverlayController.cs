using System.Collections.Generic;
using QuanoRen.Core.Data;
using QuanoRen.Core.Transitions;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    /// <summary>
    /// Owns the animation-group overlay: bracket borders around the spanned tiles and pills below them.
    ///
    /// HIERARCHY (inside Workspace_ScrollView):
    ///   Content (layout group)
    ///     Step_1 … Step_N                   ← real tile children (spanned)
    ///   GroupOverlay  ← this component
    ///   (Pills are parented to an external RectTransform outside the ScrollView
    ///    so they can never be clipped by the ScrollView's mask.)
    ///
    /// Each valid group produces:
    ///
    ///   Bracket  — a visual instance of the bracket prefab on the overlay, sized to span
    ///              all spanned tiles + padding.
    ///
    ///   Hit area (AnimGroupHit) — a RectTransform on the hit layer carrying the
    ///              AnimationGroupBracketController; clicking it goes to the group's stage.
    ///
    ///   Pill     — an instance of the pill prefab inside _pillLayer, positioned directly
    ///              below the span's center, with an optional play/stop preview button.
    ///
    /// Redraw() may recycle existing GameObjects:
    ///   - If the valid groups have the same ids in the same order as the rendered ones, it
    ///     reuses the live brackets, pills and controllers, updates their data and exclusions
    ///     and repositions them.
    ///   - Otherwise it destroys everything and rebuilds; rebuilt brackets start from their
    ///     previously captured rects so they can tween to their new bounds.
    ///
    /// POSITIONS:
    ///   UpdateBracketPositions() recomputes all bracket/pill rects from live tile world corners.
    ///
    /// NOTIFY (lightweight):
    ///   RefreshPositions() = UpdateBracketPositions() only (no data rebind, no rebuild).
    ///
    /// DATA REFRESH:
    ///   RefreshGroupData() = pill SetData() and bracket UpdateExclusions() on the existing
    ///                        controllers, then UpdateBracketPositions().
    ///
    /// WORLD-SPACE CORNER USAGE NOTES:
    ///   - s_corners[0] = bottom-left, [1] = top-left, [2] = top-right, [3] = bottom-right.
    ///   - World corners are transformed back into _overlayRect local space before
    ///     assigning to anchoredPosition/sizeDelta, so the bracket scrolls with its
    ///     spanned tiles.
    /// </summary>
    public class AnimationGroupOverlayController : MonoBehaviour
    {
        [Header("References")]
        [Tooltip("The ScrollRect on the StageRibbonPanel ScrollView. Needed to sync bracket positions on scroll.")]
        [SerializeField] private ScrollRect _scrollRect;

        [Tooltip("The hit layer RectTransform — must be a sibling of Content AFTER it in the hierarchy.")]
        [SerializeField] private RectTransform _hitLayer;

        [Tooltip("Prefab for a single group bracket visual. Must have a RectTransform + Image. No AnimationGroupBracketController needed (added at runtime).")]
        [SerializeField] private GameObject _bracketPrefab;

        [Header("Colors")]
        [Tooltip("Color shown when not in edit mode (disabled state).")]
        [SerializeField] private Color _disabledColor = new Color(0.55f, 0.55f, 0.55f, 0.35f);
        [Tooltip("Color shown when hovered/pressed while not in edit mode.")]
        [SerializeField] private Color _disabledHighlightedColor = new Color(0.55f, 0.55f, 0.55f, 0.55f);

        [Header("Edit Mode Opacity")]
        [Tooltip("Alpha of the tenant color when in edit mode, idle, unselected.")]
        [SerializeField, Range(0f, 1f)] private float _editNormalAlpha = 0.25f;
        [Tooltip("Alpha of the tenant color when hovered or pressed in edit mode.")]
        [SerializeField, Range(0f, 1f)] private float _editHighlightedAlpha = 0.45f;
        [Tooltip("Alpha of the tenant color when this group's start step is the active step.")]
        [SerializeField, Range(0f, 1f)] private float _editSelectedAlpha = 0.7f;

        [Header("Padding")]
        [Tooltip("Extra height (px) added above and below the tile row. Hit strips are this tall.")]
        [SerializeField] private float _verticalPadding = 6f;
        [Tooltip("Extra width (px) added to each side of the spanned tiles.")]
        [SerializeField] private float _horizontalPadding = 4f;

        [Header("Pill")]
        [Tooltip("Parent RectTransform for pill visuals. Must be a sibling of the ScrollView (outside its mask) so pills are never clipped.")]
        [SerializeField] private RectTransform _pillLayer;

        [Tooltip("Prefab for a single group pill. Must have a RectTransform and an AnimationGroupPillVisual component wired up.")]
        [SerializeField] private GameObject _pillPrefab;

        [Tooltip("Distance (px, overlay local space) from the bracket's bottom edge to the pill's center.")]
        [SerializeField, Range(0f, 60f)] private float _pillVerticalOffset = 16f;

        // ── Pill Preview Button configuration ────────────────────────────────────
        [Tooltip("Color overlaid on the play/stop button section when the group is selected and " +
                 "the button is idle (not hovered). Use a light semi-transparent dark color (e.g. black at 0.2 alpha).")]
        [SerializeField] private Color _previewButtonSelectedIdleOverlay = new Color(0f, 0f, 0f, 0.2f);

        [Tooltip("Color overlaid on the play/stop button section when the group is selected and " +
                 "the button is hovered. Use a darker semi-transparent dark color (e.g. black at 0.35 alpha).")]
        [SerializeField] private Color _previewButtonSelectedHoverOverlay = new Color(0f, 0f, 0f, 0.35f);

        [Tooltip("Color overlaid on the play/stop button section when the group is selected and " +
                 "the button is pressed. Use the darkest semi-transparent dark color (e.g. black at 0.45 alpha).")]
        [SerializeField] private Color _previewButtonSelectedPressedOverlay = new Color(0f, 0f, 0f, 0.45f);

        [Header("Pill Preview Button")]
        [SerializeField]
        private Sprite _iconPlay;
        [SerializeField]
        private Sprite _iconStop;

        /// <summary>Duration (seconds) of the ease used when a bracket or pill tweens to its new position/size.</summary>
        private const float BRACKET_TRANSITION_DURATION = 0.18f;

        // ── Internal state ────────────────────────────────────────────────────────

        private RectTransform _overlayRect;
        private StageRibbonPanelController _ribbonController;
        private AnimationGroupLifecycleState _animGroupLifecycle;
        private AnimationGroupSelectionState _animGroupSelection;
        private AnimationPreviewPlayer _previewPlayer;
        private string _activePreviewGroupId;

        private List<AnimationGroup> _currentGroups;
        private List<StepTileController> _currentButtons;
        private RectTransform _currentPlaceholderRect;
        private bool _isEditMode;

        /// <summary>Every group the overlay renders, in display order. Parallel to the lists below.</summary>
        private readonly List<AnimationGroup> _validGroups = new List<AnimationGroup>();
        private readonly List<RectTransform> _visualBrackets = new List<RectTransform>();
        private readonly List<RectTransform> _hitBrackets = new List<RectTransform>();
        private readonly List<AnimationGroupBracketController> _bracketControllers = new List<AnimationGroupBracketController>();
        private readonly List<RectTransform> _pillRects = new List<RectTransform>();
        private readonly List<AnimationGroupPillController> _pillControllers = new List<AnimationGroupPillController>();
        private readonly List<AnimationPreviewButtonController> _previewButtonControllers = new List<AnimationPreviewButtonController>();

        /// <summary>Start step of each entry in _validGroups, kept parallel for active-step lookup in NotifyActiveStepChanged.</summary>
        private readonly List<int> _activeGroupStartIndices = new List<int>();

        private static readonly Vector3[] s_corners = new Vector3[4];

        /// <summary>
        /// Per-group snapshot of the bracket + pill rects captured just before a full rebuild, keyed
        /// by group id. Lets a rebuilt group start from its prior geometry so it can tween to its
        /// new bounds rather than snap. Entries for groups that no longer exist are evicted in
        /// EvictDeletedGroupsFromPreRedrawPositions.
        /// </summary>
        private readonly Dictionary<string, (Vector2 visual, Vector2 visualSize, Vector2 pill, int startIndex, int endIndex)>
            _preRedrawPositions = new Dictionary<string, (Vector2, Vector2, Vector2, int, int)>();

        /// <summary>
        /// The last placeholder index passed to Redraw. -1 when no placeholder is active.
        /// </summary>
        private int _currentPlaceholderIndex = -1;

        /// <summary>
        /// Bracket/pill/button colors, built from the serialized color and alpha settings in Awake.
        /// </summary>
        private AnimationGroupColorConfig _colorConfig;

        // ── Unity ─────────────────────────────────────────────────────────────────

        private void Awake()
        {
            _overlayRect = GetComponent<RectTransform>();
            _ribbonController = GetComponentInParent<StageRibbonPanelController>(true);
            _colorConfig = new AnimationGroupColorConfig(
                _disabledColor,
                _disabledHighlightedColor,
                _editNormalAlpha,
                _editHighlightedAlpha,
                _editSelectedAlpha);
        }

        private void Start()
        {
            EventManager.StartListening(Events.JigLoaded, OnJigLoaded);
            EventManager.StartListening(Events.NewJigCreated, OnJigLoaded);
            SubscribeToPreviewPlayer();
        }

        private void OnJigLoaded(object a, object b)
        {
            SubscribeToPreviewPlayer();
        }

        private void SubscribeToPreviewPlayer()
        {
            UnsubscribeFromPreviewPlayer();

            _previewPlayer = JigSingleton<StageManager>.Instance != null
                ? JigSingleton<StageManager>.Instance.PreviewPlayer
                : null;

            if (_previewPlayer != null)
            {
                _previewPlayer.PreviewStarted  += OnPreviewStarted;
                _previewPlayer.PreviewStopped  += OnPreviewStopped;
            }
        }

        private void UnsubscribeFromPreviewPlayer()
        {
            if (_previewPlayer != null)
            {
                _previewPlayer.PreviewStarted  -= OnPreviewStarted;
                _previewPlayer.PreviewStopped  -= OnPreviewStopped;
                _previewPlayer = null;
            }
        }

        private void OnEnable()
        {
            if (_scrollRect != null)
            {
                _scrollRect.onValueChanged.AddListener(OnScrollChanged);
            }
        }

        private void OnDisable()
        {
            if (_scrollRect != null)
            {
                _scrollRect.onValueChanged.RemoveListener(OnScrollChanged);
            }
        }

        private void OnDestroy()
        {
            EventManager.StopListening(Events.JigLoaded, OnJigLoaded);
            EventManager.StopListening(Events.NewJigCreated, OnJigLoaded);
            UnsubscribeFromPreviewPlayer();
            if (_animGroupSelection != null)
            {
                _animGroupSelection.SelectionChanged -= OnAnimationGroupSelected;
                _animGroupSelection.SelectionCleared -= OnAnimationGroupCleared;
            }
        }

        // ── Public API ────────────────────────────────────────────────────────────

        /// <summary>
        /// Wires the overlay to the animation-group selection store and subscribes to its
        /// SelectionChanged/SelectionCleared events so the active bracket/pill highlight follows
        /// the selection. Must be called once before any Redraw calls.
        /// </summary>
        public void InitAnimationSelection(AnimationGroupSelectionState selection, AnimationGroupLifecycleState lifecycle = null)
        {
            _animGroupSelection = selection;
            _animGroupLifecycle = lifecycle;
            _animGroupSelection.SelectionChanged += OnAnimationGroupSelected;
            _animGroupSelection.SelectionCleared += OnAnimationGroupCleared;
        }

        /// <summary>
        /// Rebuilds the overlay for the given groups. When the valid groups match the rendered ones
        /// (same ids, same order) the live brackets are recycled; otherwise all brackets are destroyed
        /// and recreated, starting from their captured previous rects so they can tween.
        /// </summary>
        /// <param name="groups">Latest animation groups.</param>
        /// <param name="buttons">All current tile controllers in order.</param>
        /// <param name="placeholderIndex">
        /// Index whose tile is substituted by <paramref name="placeholderRect"/> when a group starts or
        /// ends there. Pass -1 when no placeholder is active.
        /// </param>
        /// <param name="placeholderRect">Rect of the active placeholder, or null.</param>
        public void Redraw(
            List<AnimationGroup> groups,
            List<StepTileController> buttons,
            int placeholderIndex = -1,
            RectTransform placeholderRect = null)
        {
            _currentGroups = groups;
            _currentButtons = buttons;
            _currentPlaceholderIndex = placeholderIndex;
            _currentPlaceholderRect = placeholderRect;

            FlushContentLayout();

            if (TryRecycleBrackets(groups, buttons, placeholderIndex, placeholderRect))
            {
                return;
            }

            CapturePreRedrawBracketPositions();

            DestroyAllBrackets();

            if (groups == null || groups.Count == 0 || buttons == null || _bracketPrefab == null)
            {
                return;
            }

            foreach (AnimationGroup group in groups)
            {
                if (!IsGroupValid(group, buttons)) continue;

                GameObject instance = Instantiate(_bracketPrefab, _overlayRect);
                RectTransform visualRect = instance.GetComponent<RectTransform>();

                // Bracket must NOT block tile clicks — its Image covers the spanned tiles.
                foreach (Graphic graphic in instance.GetComponentsInChildren<Graphic>())
                {
                    graphic.raycastTarget = false;
                }

                var visualBracket = instance.GetComponent<AnimationGroupBracketVisual>();
                Graphic body = visualBracket?.Body;
                Graphic border = visualBracket?.Border;

                if (visualBracket == null)
                {
                    Debug.LogWarning(
                        "[AnimationGroupOverlayController] Bracket prefab is missing AnimationGroupBracketVisual — tinting disabled.",
                        _bracketPrefab);
                }

                _visualBrackets.Add(visualRect);

                // Hit layer bracket (unmasked) — catches clicks on the group.
                RectTransform hitRect = null;
                AnimationGroupBracketController controller = null;
                if (_hitLayer != null)
                {
                    var hitInstance = new GameObject("AnimGroupHit", typeof(RectTransform));
                    hitInstance.transform.SetParent(_hitLayer, false);
                    hitRect = hitInstance.GetComponent<RectTransform>();

                    controller = hitInstance.AddComponent<AnimationGroupBracketController>();
                    controller.Init(
                        body,
                        border,
                        _colorConfig,
                        _verticalPadding,
                        _horizontalPadding,
                        BuildExclusions(group, buttons));
                    controller.SetEditMode(_isEditMode, true);

                    // The closure captures the group id rather than the group, so the click
                    // resolves the live group at click time.
                    string clickedGroupId = group.GroupId;
                    controller.OnClicked += () => OnBracketClickedById(clickedGroupId);
                }

                _hitBrackets.Add(hitRect);
                _bracketControllers.Add(controller);

                // Pill goes in the layer outside the ScrollView, positioned below the bracket.
                RectTransform pillRect = null;
                AnimationGroupPillController pillController = null;
                AnimationPreviewButtonController previewButton = null;
                if (_pillLayer != null && _pillPrefab != null)
                {
                    GameObject pillInstance = Instantiate(_pillPrefab, _pillLayer);
                    var pillVisual = pillInstance.GetComponent<AnimationGroupPillVisual>();

                    if (pillVisual == null)
                    {
                        Destroy(pillInstance);
                        Debug.LogWarning(
                            "[AnimationGroupOverlayController] Pill prefab is missing AnimationGroupPillVisual.",
                            _pillPrefab);
                    }
                    else
                    {
                        pillRect = pillInstance.GetComponent<RectTransform>();
                        pillController = pillInstance.AddComponent<AnimationGroupPillController>();

                        pillController.Init(
                            pillVisual.Background,
                            pillVisual.Label,
                            _colorConfig,
                            pillVisual.PlayPreviewSection);
                        pillController.SetData(group.DisplayType);
                        pillController.SetEditMode(_isEditMode, true);

                        // Keep hover/press in sync between the bracket and its pill.
                        if (controller != null)
                        {
                            pillController.HoverChanged += controller.SetPairedHover;
                            pillController.PressedChanged += controller.SetPairedPressed;
                            controller.HoverChanged += pillController.SetPairedHover;
                            controller.PressedChanged += pillController.SetPairedPressed;
                        }
                        else
                        {
                            Debug.LogWarning(
                                "[AnimationGroupOverlayController] Pill created but no bracket controller — hover sync disabled. Check that _hitLayer is assigned.",
                                this);
                        }

                        string pillClickedGroupId = group.GroupId;
                        pillController.OnClicked += () => OnBracketClickedById(pillClickedGroupId);

                        if (pillVisual.PlayStopButtonBackground != null)
                        {
                            previewButton = pillVisual.PlayStopButtonBackground.gameObject.AddComponent<AnimationPreviewButtonController>();
                            previewButton.Init(
                                pillVisual.PlayStopButtonBackground,
                                pillVisual.PlayStopButtonIcon,
                                _iconPlay,
                                _iconStop,
                                _colorConfig,
                                _previewButtonSelectedIdleOverlay,
                                _previewButtonSelectedHoverOverlay,
                                _previewButtonSelectedPressedOverlay);
                            previewButton.SetEditMode(_isEditMode, true);

                            string previewGroupId = group.GroupId;
                            previewButton.OnClicked += () => OnPreviewButtonClickedById(previewGroupId);

                            if (controller != null)
                            {
                                controller.HoverChanged += previewButton.SetPairedHover;
                                controller.PressedChanged += previewButton.SetPairedPressed;
                            }
                        }
                        else
                        {
                            Debug.LogWarning(
                                "[AnimationGroupOverlayController] Pill prefab is missing PlayStopButtonBackground — preview button disabled.",
                                _pillPrefab);
                        }
                    }
                }

                _pillRects.Add(pillRect);
                _pillControllers.Add(pillController);
                _previewButtonControllers.Add(previewButton);
                _validGroups.Add(group);
                _activeGroupStartIndices.Add(group.StartStepIndex);

                // Start from the captured rects so a group whose extent changed tweens to its new bounds.
                bool instant = true;
                if (group.GroupId != null
                    && _preRedrawPositions.TryGetValue(group.GroupId,
                       out (Vector2 visual, Vector2 visualSize, Vector2 pill, int startIndex, int endIndex) pre))
                {
                    visualRect.anchoredPosition = pre.visual;
                    visualRect.sizeDelta = pre.visualSize;
                    if (pillRect != null)
                    {
                        pillRect.anchoredPosition = pre.pill;
                    }
                    instant = !ExtentChanged(pre.startIndex, pre.endIndex, group);
                }

                PositionBracket(
                    visualRect,
                    hitRect,
                    controller,
                    pillRect,
                    group,
                    buttons,
                    placeholderIndex,
                    placeholderRect,
                    instant: instant,
                    forceSnap: false);
            }

            RestoreSelectionVisual();
        }

        /// <summary>
        /// Called when edit mode changes. Updates all bracket, pill and preview button controllers
        /// and triggers a position refresh.
        /// </summary>
        public void SetEditMode(bool editMode)
        {
            _isEditMode = editMode;

            foreach (var controller in _bracketControllers)
            {
                if (controller != null) controller.SetEditMode(editMode, false);
            }

            foreach (var pill in _pillControllers)
            {
                if (pill != null) pill.SetEditMode(editMode, false);
            }

            foreach (var previewButton in _previewButtonControllers)
            {
                if (previewButton != null) previewButton.SetEditMode(editMode, false);
            }

            if (_scrollRect != null)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(_scrollRect.content);
            }

            UpdateBracketPositions(false);
        }

        /// <summary>
        /// Sets the bracket whose start step equals <paramref name="activeStepIndex"/>, or whose group
        /// is the selected group, to its selected state, restoring all others to their normal state.
        /// Set <paramref name="instant"/> when the change should apply immediately rather than animate.
        /// </summary>
        public void NotifyActiveStepChanged(int activeStepIndex, bool instant = false)
        {
            string selectedGroupId = _animGroupSelection?.SelectedGroup?.GroupId;

            for (int i = 0; i < _bracketControllers.Count; i++)
            {
                bool isActive = (_activeGroupStartIndices[i] == activeStepIndex) ||
                                (selectedGroupId != null && i < _validGroups.Count
                                    && _validGroups[i].GroupId == selectedGroupId);

                if (_bracketControllers[i] != null)
                {
                    _bracketControllers[i].SetSelected(isActive, instant);
                }

                if (i < _pillControllers.Count && _pillControllers[i] != null)
                {
                    _pillControllers[i].SetSelected(isActive, instant);
                }

                if (i < _previewButtonControllers.Count && _previewButtonControllers[i] != null)
                {
                    _previewButtonControllers[i].SetGroupSelected(isActive);
                }
            }
        }

        /// <summary>
        /// True when at least one visual bracket exists.
        /// </summary>
        public bool HasRenderedGroups => _visualBrackets.Count > 0;

        /// <summary>
        /// Returns the horizontal extent of the visual bracket rendered for <paramref name="groupId"/>,
        /// expressed in <paramref name="contentRect"/>-local X coordinates. Returns false when no
        /// bracket has been rendered for that group id.
        /// </summary>
        public bool TryGetRenderedGroupContentXBounds(string groupId, RectTransform contentRect,
                                                      out float leftX, out float rightX)
        {
            leftX = 0f;
            rightX = 0f;
            if (string.IsNullOrEmpty(groupId) || contentRect == null) return false;

            for (int i = 0; i < _validGroups.Count && i < _visualBrackets.Count; i++)
            {
                var g = _validGroups[i];
                if (g?.GroupId != groupId) continue;

                var bracket = _visualBrackets[i];
                if (bracket == null) continue;

                bracket.GetWorldCorners(s_corners);
                // Transform both corners into the Content's local space.
                leftX  = contentRect.InverseTransformPoint(s_corners[0]).x;
                rightX = contentRect.InverseTransformPoint(s_corners[2]).x;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Refreshes controller data on existing brackets — pill display type and spanned
        /// exclusions — WITHOUT rebuilding components, then repositions and restores the
        /// selection highlight.
        /// </summary>
        public void RefreshGroupData()
        {
            for (int i = 0; i < _validGroups.Count; i++)
            {
                var group = _validGroups[i];

                _activeGroupStartIndices[i] = group.StartStepIndex;

                if (_pillControllers[i] != null)
                {
                    _pillControllers[i].SetData(group.DisplayType);
                }

                if (i < _bracketControllers.Count && _bracketControllers[i] != null)
                {
                    var exclusions = BuildExclusions(group, _currentButtons);
                    _bracketControllers[i].UpdateExclusions(exclusions);
                }
            }

            UpdateBracketPositions(false);
            RestoreSelectionVisual();
        }

        /// <summary>
        /// Lightweight entry point: only updates rect positions — skips component rebinding.
        /// </summary>
        public void RefreshPositions(bool rebuildLayout = true)
        {
            if (rebuildLayout)
            {
                FlushContentLayout();
            }

            UpdateBracketPositions(false);
        }

        /// <summary>
        /// Force-completes any in-flight bracket and pill tweens and then re-applies positions
        /// from live tile data.
        /// </summary>
        public void CompleteBracketTweens()
        {
            _visualBrackets.ForEach((b) => { b?.DOComplete(false); });
            _pillRects.ForEach((p) => { p?.DOComplete(false); });

            RefreshPositions(true);
        }

        public void Clear()
        {
            DestroyAllBrackets();
            _currentButtons = null;
            _currentGroups = null;
            _currentPlaceholderIndex = -1;
            _currentPlaceholderRect = null;
        }

        public void DestroyAllBrackets()
        {
            foreach (RectTransform rect in _visualBrackets)
            {
                if (rect != null) Destroy(rect.gameObject);
            }
            foreach (RectTransform rect in _hitBrackets)
            {
                if (rect != null) Destroy(rect.gameObject);
            }
            foreach (RectTransform rect in _pillRects)
            {
                if (rect != null) Destroy(rect.gameObject);
            }
            _validGroups.Clear();
            _visualBrackets.Clear();
            _hitBrackets.Clear();
            _bracketControllers.Clear();
            _pillRects.Clear();
            _pillControllers.Clear();
            _previewButtonControllers.Clear();
            _activeGroupStartIndices.Clear();
            _activePreviewGroupId = null;
        }

        // ── Private — selection events ────────────────────────────────────────────

        private void OnAnimationGroupSelected(AnimationGroup group)
        {
            NotifyActiveStepChanged(group.StartStepIndex);

            // Keep the selected step tile while this group's own preview is playing;
            // otherwise release the tile selection.
            bool isPreviewingThisGroup =
                JigSingleton<StageManager>.Instance != null
                && JigSingleton<StageManager>.Instance.IsPlaybackActive
                && _activePreviewGroupId == group.GroupId;

            if (!isPreviewingThisGroup && _ribbonController != null)
            {
                _ribbonController.UnselectAllButtons();
            }
        }

        private void OnAnimationGroupCleared()
        {
            NotifyActiveStepChanged(activeStepIndex: -1);
        }

        /// <summary>
        /// Snapshots the currently rendered bracket + pill rects (plus the group's step range)
        /// before a full rebuild destroys them, keyed by group id, then evicts entries for groups
        /// that no longer exist.
        /// </summary>
        private void CapturePreRedrawBracketPositions()
        {
            for (int i = 0; i < _validGroups.Count && i < _visualBrackets.Count; i++)
            {
                AnimationGroup group = _validGroups[i];
                RectTransform visual = _visualBrackets[i];
                if (group == null || group.GroupId == null || visual == null) continue;

                Vector2 visualPos  = visual.anchoredPosition;
                Vector2 visualSize = visual.sizeDelta;
                Vector2 pillPos    = i < _pillRects.Count && _pillRects[i] != null
                    ? _pillRects[i].anchoredPosition
                    : Vector2.zero;

                _preRedrawPositions[group.GroupId] = (visualPos, visualSize, pillPos, group.StartStepIndex, group.EndStepIndex);
            }

            EvictDeletedGroupsFromPreRedrawPositions();
        }

        /// <summary>
        /// Evicts entries from <see cref="_preRedrawPositions"/> whose group no longer exists in the
        /// loaded data.
        /// </summary>
        private void EvictDeletedGroupsFromPreRedrawPositions()
        {
            List<AnimationGroup> groups = JigSingleton<DataManager>.Instance?.JigData?.JigStageData?.AnimationGroups;
            if (groups == null || _preRedrawPositions.Count == 0) return;

            foreach (string id in new List<string>(_preRedrawPositions.Keys))
            {
                bool stillExists = false;
                for (int i = 0; i < groups.Count; i++)
                {
                    if (groups[i]?.GroupId == id)
                    {
                        stillExists = true;
                        break;
                    }
                }

                if (!stillExists) _preRedrawPositions.Remove(id);
            }
        }

        /// <summary>
        /// Forces a synchronous layout rebuild of the scroll content and a canvas update BEFORE any
        /// tile positions are read, so bracket positions aren't computed from stale layout.
        /// </summary>
        private void FlushContentLayout()
        {
            if (_scrollRect == null || _scrollRect.content == null) return;
            LayoutRebuilder.ForceRebuildLayoutImmediate(_scrollRect.content);
            Canvas.ForceUpdateCanvases();
        }

        private void UpdateBracketPositions(bool forceSnap = false)
        {
            if (_currentButtons == null) return;

            for (int i = 0; i < _visualBrackets.Count; i++)
            {
                var g = _validGroups[i];
                if (!IsGroupValid(g, _currentButtons)) continue;

                PositionBracket(
                    _visualBrackets[i],
                    i < _hitBrackets.Count      ? _hitBrackets[i]      : null,
                    i < _bracketControllers.Count ? _bracketControllers[i] : null,
                    i < _pillRects.Count         ? _pillRects[i]          : null,
                    g,
                    _currentButtons,
                    _currentPlaceholderIndex,
                    _currentPlaceholderRect,
                    instant: true,
                    forceSnap: forceSnap);
            }
        }

        private void PositionBracket(
            RectTransform visualRect,
            RectTransform hitRect,
            AnimationGroupBracketController controller,
            RectTransform pillRect,
            AnimationGroup group,
            List<StepTileController> buttons,
            int placeholderIndex = -1,
            RectTransform placeholderRect = null,
            bool instant = true,
            bool forceSnap = false)
        {
            // ── Visual bracket ────────────────────────────────────────────────────────────────
            RectTransform startRect = (group.StartStepIndex == placeholderIndex
                && placeholderRect != null) ? placeholderRect : buttons[group.StartStepIndex].Rect;
            RectTransform endRect = (group.EndStepIndex == placeholderIndex
                && placeholderRect != null) ? placeholderRect : buttons[group.EndStepIndex].Rect;

            startRect.GetWorldCorners(s_corners);
            float worldLeft   = s_corners[0].x;
            float worldBottom = s_corners[0].y;
            float worldTop    = s_corners[1].y;

            endRect.GetWorldCorners(s_corners);
            float worldRight  = s_corners[2].x;

            Vector2 bottomLeftLocal = _overlayRect.InverseTransformPoint(new Vector3(worldLeft,   worldBottom, 0f));
            Vector2 topRightLocal   = _overlayRect.InverseTransformPoint(new Vector3(worldRight,  worldTop,    0f));

            float hPad = controller != null ? controller.HorizontalPadding : _horizontalPadding;
            float vPad = controller != null ? controller.VerticalPadding   : _verticalPadding;

            float width       = (topRightLocal.x - bottomLeftLocal.x) + (hPad * 2f);
            float height      = (topRightLocal.y - bottomLeftLocal.y) + (vPad * 2f);
            float centerX     = (bottomLeftLocal.x + topRightLocal.x) / 2f;
            float centerY     = (bottomLeftLocal.y + topRightLocal.y) / 2f;

            Vector2 newVisualPos  = new Vector2(centerX, centerY);
            Vector2 newVisualSize = new Vector2(width, height);

            ApplyBracketRect(visualRect, newVisualPos, newVisualSize, instant, forceSnap);

            // ── Hit layer bracket (unmasked, for reliable tile-area clicks) ───────────────────
            if (hitRect != null && _hitLayer != null)
            {
                Vector3 worldCenter = _overlayRect.TransformPoint(new Vector3(centerX, centerY, 0f));
                Vector2 hitLocalCenter = _hitLayer.InverseTransformPoint(worldCenter);
                hitRect.anchoredPosition = hitLocalCenter;
                hitRect.sizeDelta       = newVisualSize;
            }

            // ── Pill (positioned below the bracket, under its center) ─────────────────────────
            if (pillRect != null && _pillLayer != null)
            {
                // Pill sits directly under the bracket's bottom edge at the span's center.
                float pillCenterY = bottomLeftLocal.y - vPad - _pillVerticalOffset;
                Vector3 worldPill = _overlayRect.TransformPoint(new Vector3(centerX, pillCenterY, 0f));
                Vector2 pillLocal = _pillLayer.InverseTransformPoint(worldPill);

                // Pill keeps its prefab size — only position is applied.
                ApplyBracketRect(pillRect, pillLocal, null, instant, forceSnap);
            }
        }

        /// <summary>
        /// Writes a rect's anchoredPosition (and optionally sizeDelta).
        /// <para>
        /// When <paramref name="instant"/> is true and a tween is already in flight for this rect,
        /// the tween is left untouched unless <paramref name="forceSnap"/> is set, in which case the
        /// tween is killed before the direct write.
        /// </para>
        /// <para>
        /// When <paramref name="instant"/> is false, any in-flight tween is killed and the changed
        /// values are tweened to their targets.
        /// </para>
        /// </summary>
        private static void ApplyBracketRect(RectTransform rect, Vector2 newPos,
            Vector2? newSize, bool instant, bool forceSnap)
        {
            if (rect == null) return;

            if (instant)
            {
                // Respect an in-flight tween unless forceSnap is set — otherwise this direct
                // write would fight the tween frame-for-frame and flicker.
                if (DOTween.IsTweening(rect))
                {
                    if (!forceSnap) return;
                    rect.DOKill();
                }

                rect.anchoredPosition = newPos;
                if (newSize.HasValue) rect.sizeDelta = newSize.Value;
                return;
            }

            bool hasPosChange = rect.anchoredPosition != newPos;
            bool hasSizeChange = newSize.HasValue && rect.sizeDelta != newSize.Value;

            if (!hasPosChange && !hasSizeChange) return;

            // Kill the in-flight tween (without completing it) before starting a new one.
            rect.DOKill(false);

            if (hasPosChange)
            {
                rect.DOAnchorPos(newPos, BRACKET_TRANSITION_DURATION).SetEase(Ease.OutCubic);
            }

            if (hasSizeChange)
            {
                rect.DOSizeDelta(newSize.Value, BRACKET_TRANSITION_DURATION).SetEase(Ease.OutCubic);
            }
        }

        /// <summary>
        /// Collects RectTransforms of ALL content children spanned by the group range
        /// (inclusive of start+end and anything between them), walking only that sibling
        /// sub-range of Content.
        /// </summary>
        private List<RectTransform> BuildExclusions(AnimationGroup group, List<StepTileController> buttons)
        {
            var exclusions = new List<RectTransform>();
            if (_scrollRect == null || _scrollRect.content == null) return exclusions;

            Transform content = _scrollRect.content;
            int startSib = buttons[group.StartStepIndex].transform.GetSiblingIndex();
            int endSib   = buttons[group.EndStepIndex].transform.GetSiblingIndex();

            for (int idx = startSib; idx <= endSib && idx < content.childCount; idx++)
            {
                var rect = content.GetChild(idx).GetComponent<RectTransform>();
                if (rect != null) exclusions.Add(rect);
            }

            return exclusions;
        }

        // ── Private — preview events ──────────────────────────────────────────────

        /// <summary>Play/stop button tap → toggle the preview for the clicked group.</summary>
        private void OnPreviewButtonClicked(AnimationGroup group)
        {
            AnimationPreviewPlayer previewPlayer = JigSingleton<StageManager>.Instance != null
                ? JigSingleton<StageManager>.Instance.PreviewPlayer
                : null;

            if (previewPlayer == null)
            {
                return;
            }

            if (previewPlayer.IsPlaying && _activePreviewGroupId == group.GroupId)
            {
                _activePreviewGroupId = null;
                previewPlayer.StopPreview();
                return;
            }

            if (JigSingleton<UIController>.Instance != null)
            {
                JigSingleton<UIController>.Instance.MainCanvasController.WorkspaceController.PropertiesPanel.Show(true);
            }

            _activePreviewGroupId = group.GroupId;
            previewPlayer.StartPreview(group, _animGroupLifecycle, _animGroupSelection);
            _animGroupSelection?.Select(group);
        }

        private void OnPreviewStarted()
        {
            for (int i = 0; i < _previewButtonControllers.Count; i++)
            {
                bool isThisGroup = i < _validGroups.Count && _validGroups[i].GroupId == _activePreviewGroupId;
                if (_previewButtonControllers[i] != null)
                {
                    _previewButtonControllers[i].SetPreviewPlaying(isThisGroup);
                }
            }
        }

        private void OnPreviewStopped()
        {
            foreach (var previewButton in _previewButtonControllers)
            {
                if (previewButton != null)
                {
                    previewButton.SetPreviewPlaying(false);
                }
            }
        }

        // ── Private — input events ────────────────────────────────────────────────

        /// <summary>
        /// Resolves a group id back to its live AnimationGroup and handles the bracket/pill click.
        /// Does nothing if the group no longer exists.
        /// </summary>
        private void OnBracketClickedById(string groupId)
        {
            if (AnimationGroupDragPreview.TryGetGroupById(
                    JigSingleton<DataManager>.Instance?.JigData?.JigStageData?.AnimationGroups,
                    groupId,
                    out AnimationGroup group))
            {
                OnBracketClicked(group);
            }
        }

        /// <summary>
        /// Resolves a group id back to its live AnimationGroup and toggles its preview.
        /// Does nothing if the group no longer exists.
        /// </summary>
        private void OnPreviewButtonClickedById(string groupId)
        {
            if (AnimationGroupDragPreview.TryGetGroupById(
                    JigSingleton<DataManager>.Instance?.JigData?.JigStageData?.AnimationGroups,
                    groupId,
                    out AnimationGroup group))
            {
                OnPreviewButtonClicked(group);
            }
        }

        private void OnBracketClicked(AnimationGroup group)
        {
            if (_ribbonController == null) return;

            if (JigSingleton<SelectionManager>.Instance != null)
            {
                JigSingleton<SelectionManager>.Instance.UnselectAll(false);
            }

            if (JigSingleton<UIController>.Instance != null)
            {
                JigSingleton<UIController>.Instance.MainCanvasController.WorkspaceController.PropertiesPanel.Show(true);
            }

            _ribbonController.GoToStage(group.StartStepIndex);
            _animGroupSelection?.Select(group);
        }

        /// <summary>ScrollRect moved → refresh bracket positions only (no data rebind, no rebuild).</summary>
        private void OnScrollChanged(Vector2 _)
        {
            var tileDrag = _ribbonController != null && _ribbonController.IsTileBeingDragged;
            UpdateBracketPositions(tileDrag);
        }

        // ── Private — selection visual restoration ────────────────────────────────

        private void RestoreSelectionVisual()
        {
            AnimationGroup selectedGroup = _animGroupSelection?.SelectedGroup;
            if (selectedGroup == null) return;

            for (int i = 0; i < _validGroups.Count; i++)
            {
                if (_validGroups[i].GroupId != selectedGroup.GroupId) continue;
                NotifyActiveStepChanged(_validGroups[i].StartStepIndex, instant: true);
                return;
            }
        }

        // ── Private — recycling existing brackets ─────────────────────────────────

        /// <summary>
        /// Reuses the live brackets when the valid incoming groups have the same ids, in the same
        /// order, as the rendered ones: updates their data and exclusions and repositions them,
        /// tweening those whose extent changed. Returns false when a full rebuild is needed.
        /// </summary>
        private bool TryRecycleBrackets(
            List<AnimationGroup> groups,
            List<StepTileController> buttons,
            int placeholderIndex,
            RectTransform placeholderRect)
        {
            if (groups == null || buttons == null) return false;
            if (_validGroups.Count == 0) return false;

            int matched = 0;
            foreach (AnimationGroup group in groups)
            {
                if (!IsGroupValid(group, buttons)) continue;
                if (string.IsNullOrEmpty(group.GroupId)) return false;
                if (matched >= _validGroups.Count) return false;
                if (_validGroups[matched]?.GroupId != group.GroupId) return false;
                matched++;
            }

            if (matched != _validGroups.Count) return false;

            int index = 0;
            foreach (AnimationGroup group in groups)
            {
                if (!IsGroupValid(group, buttons)) continue;

                AnimationGroup previous = _validGroups[index];
                bool extentChanged = previous == null
                    || ExtentChanged(previous.StartStepIndex, previous.EndStepIndex, group);

                _validGroups[index] = group;
                _activeGroupStartIndices[index] = group.StartStepIndex;

                if (index < _pillControllers.Count && _pillControllers[index] != null)
                {
                    _pillControllers[index].SetData(group.DisplayType);
                }

                if (index < _bracketControllers.Count && _bracketControllers[index] != null)
                {
                    _bracketControllers[index].UpdateExclusions(BuildExclusions(group, buttons));
                }

                PositionBracket(
                    _visualBrackets[index],
                    index < _hitBrackets.Count      ? _hitBrackets[index]      : null,
                    index < _bracketControllers.Count ? _bracketControllers[index] : null,
                    index < _pillRects.Count         ? _pillRects[index]          : null,
                    group,
                    buttons,
                    placeholderIndex,
                    placeholderRect,
                    instant: !extentChanged,
                    forceSnap: false);

                index++;
            }

            RestoreSelectionVisual();
            return true;
        }

        /// <summary>
        /// Returns true when the group's step range differs from the previous range.
        /// </summary>
        private static bool ExtentChanged(
            int previousStart,
            int previousEnd,
            AnimationGroup group)
        {
            return previousStart != group.StartStepIndex
                || previousEnd   != group.EndStepIndex;
        }

        // ── Helpers ───────────────────────────────────────────────────────────────

        private static bool IsGroupValid(AnimationGroup group, List<StepTileController> buttons)
        {
            return group != null &&
                   group.StartStepIndex >= 0 &&
                   group.EndStepIndex   < buttons.Count &&
                   group.StartStepIndex <= group.EndStepIndex;
        }
    }
}
