/*
 * Drives the step ribbon: a horizontal scroll list of step tiles kept in the same order as
 * StageManager's stages, plus the transition handles and animation-group brackets drawn over it.
 * Clicks, inserts, duplicates, deletes and timeline reversal change the stage data and the tile
 * list together, then ask the transition and animation-group controllers to reconcile their
 * indices and redraw. While a tile is dragged, CalculateDragPlacement runs on each move: it moves
 * a layout placeholder, decides whether the tile enters or leaves an animation group, and stores
 * the result in _lastDragPreview so the next move can apply hysteresis against it. On drop the
 * same calculation runs once more and its placement is committed. Edit mode is tracked by
 * _isRemovingTile and switches handles, spacing, group brackets and the scroll view height.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using QuanoRen.Analytics;
using QuanoRen.Core.Data;
using QuanoRen.Core.Transitions;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class StageRibbonPanelController : InterfaceElement
    {
        private const int BACKLINE_SIBLING_OFFSET = 2;
        /// <summary>
        /// Padding in content-space units around a placeholder or a previewed group span. A cursor
        /// within this distance still counts as over it, so the preview does not flicker at an
        /// edge. Several methods use a local constant with the same value.
        /// </summary>
        private const float BOUNDARY_EXIT_THRESHOLD = 12f;
        /// <summary>
        /// Fraction of an edge tile's width the cursor must cross before it counts as entering or
        /// leaving a group. With a 100-unit tile the band edge sits 15 units inside the group.
        /// </summary>
        private const float GROUP_EDGE_OVERLAP_THRESHOLD = 0.15f;
        /// <summary>
        /// Fraction of a neighbour tile's width the dragged centre must pass before the placeholder
        /// swaps past it. CalculateDragPlacement uses a local copy and raises it to 0.75 for tiles
        /// already behind the placeholder.
        /// </summary>
        private const float SWAP_OVERLAP_THRESHOLD = 0.25f;
        /// <summary>
        /// Seconds that neighbouring tiles take to slide into place when the placeholder moves.
        /// </summary>
        private const float TILE_SHIFT_DURATION = 0.18f;
        /// <summary>
        /// Distance below which a tile's layout shift is too small to animate.
        /// ApplyTileShiftAnimations compares squared lengths against the same half-unit value.
        /// </summary>
        private const float TILE_SHIFT_EPSILON = 0.5f;
        /// <summary>
        /// Gap kept between the properties panel and the ribbon on desktop; it is also used when
        /// placing the edit button.
        /// </summary>
        private const float OFFSET_FROM_PROPERTY_PANEL = 20f;
        /// <summary>
        /// Sibling index of the first tile under Content while the placeholder is parked at sibling
        /// 0. AddButton uses a local constant of the same value.
        /// </summary>
        private const int FIRST_TILE_SIBLING_INDEX = 3;

        /// <summary>
        /// Scroll view height outside edit mode, or when no group brackets are drawn. The expanded
        /// height below is used in edit mode while brackets are rendered.
        /// </summary>
        [SerializeField] private float _scrollViewDefaultHeight = 200f;
        [SerializeField] private float _scrollViewExpandedHeight = 275f;
        /// <summary>
        /// Visible copy of the placeholder. It follows the layout placeholder's position and size,
        /// so the drawn slot and the layout slot stay in step.
        /// </summary>
        [SerializeField] private RectTransform _visualPlaceholder;
        /// <summary>
        /// Doubles as the edit-mode flag. ShowHideBackgroundButton sets it whenever SetEditMode
        /// runs, and spacing, height and group-selection handling read it.
        /// </summary>
        private bool _isRemovingTile;
        /// <summary>
        /// Prefab that AddButton instantiates once per stage.
        /// </summary>
        [SerializeField] private StepTileController _stepTile;
        public Button AddStepButton;
        public GameObject Content;
        public ScrollRect ScrollRect;
        public RectTransform ScrollRectTransform;
        public HorizontalLayoutGroup LayoutGroup;

        /// <summary>
        /// Selection and lifecycle states are created in Awake and shared with the controllers, the
        /// properties panel and the group overlay that Awake initialises, so all of them see the
        /// same selection.
        /// </summary>
        [NonSerialized]
        private TransitionSelectionState _transitionSelection;

        [NonSerialized]
        private TransitionLifecycleState _transitionLifecycle;

        [NonSerialized]
        private StepTransitionController _transitionController;

        [NonSerialized]
        private AnimationGroupController _animGroupController;
        [NonSerialized]
        private AnimationGroupSelectionState _animGroupSelection;
        [NonSerialized]
        private AnimationGroupLifecycleState _animGroupLifecycle;

        /// <summary>
        /// Step multi-selection. Selecting transitions or groups clears it, and changing it clears
        /// them.
        /// </summary>
        [NonSerialized]
        private StepSelectionState _stepSelection;

        [SerializeField] private RectTransform _scrollViewRectTransform;
        [SerializeField] private SimpleToggleV2 _editButton;
        [SerializeField] private RectTransform _editButtonRect;
        [SerializeField] private CanvasGroup _editButtonCanvasGroup;
        [SerializeField] private SimpleToggleV2 _timelineOptionsToggle;
        [SerializeField] private PopoverMenu _timelineOptionsPopover;
        [SerializeField] private Button _setAutoplayButton;
        [SerializeField] private Button _selectAllTransitionsButton;

        [Header("Timeline Options - Dynamic Labels")]
        [SerializeField] private TMP_Text _selectStepsLabel;
        [SerializeField] private TMP_Text _selectTransitionsLabel;
        [SerializeField] private string _selectAllStepsText = "Select all steps";
        [SerializeField] private string _selectAnimationStepsText = "Select animation steps";
        [SerializeField] private string _selectAllTransitionsText = "Select all transitions";
        [SerializeField] private string _selectAnimationTransitionsText = "Select animation transitions";

        /// <summary>
        /// Tiles kept in the same order as StageManager's stages. Every add, move and delete
        /// updates this list together with the stage data.
        /// </summary>
        private List<StepTileController> _buttons = new List<StepTileController>();
        [SerializeField] private AddStepButtonController _addStepButtonController;
        /// <summary>
        /// Reused buffer for tile positions captured just before the placeholder moves, so each
        /// move does not allocate a new dictionary.
        /// </summary>
        private readonly Dictionary<StepTileController, Vector2> _preShiftVisualPositions =
            new Dictionary<StepTileController, Vector2>();
        /// <summary>
        /// Index in _buttons of the tile being dragged, or -1 when no drag is running. It is set
        /// when a tile enters drag mode and reset on drop.
        /// </summary>
        private int _dragTileFromIndex = -1;
        /// <summary>
        /// Result of the previous drag calculation. Most resolvers compare against it to hold the
        /// current state until the cursor clearly leaves, and it carries the group membership state
        /// from one move to the next.
        /// </summary>
        private AnimationGroupDragPlacement? _lastDragPreview;
        /// <summary>
        /// Groups and tile order as they would be after the previewed drop.
        /// PreviewAnimationGroupsForDrag sets both lists together and clears them together, and
        /// hit-testing uses them while they are set.
        /// </summary>
        private List<AnimationGroup> _dragPreviewGroups;
        private List<StepTileController> _dragPreviewButtons;
        private RectTransform _tilePlaceholderRect;
        /// <summary>
        /// Built on first use, so the three resolver delegates are created once rather than on
        /// every drag move.
        /// </summary>
        private DragPlacementResolver[] _earlyResolvers;

        /// <summary>
        /// Cached RectTransform of the layout placeholder. It stays null when no placeholder is
        /// assigned.
        /// </summary>
        private RectTransform PlaceholderRect => _tilePlaceholderRect ??=
            _tilePlaceholder != null ? _tilePlaceholder.GetComponent<RectTransform>() : null;

        /// <summary>
        /// Returns the previewed groups only when both preview lists exist; otherwise returns the
        /// live groups from the stage data.
        /// </summary>
        private List<AnimationGroup> GetCurrentDragAnimationGroups()
        {
            return _dragPreviewGroups != null && _dragPreviewButtons != null
                ? _dragPreviewGroups
                : GetAnimationGroups();
        }

        /// <summary>
        /// Finds the rect at a boundary index in a previewed tile order, where the placeholder
        /// stands in for the dragged tile at its placement index. Indices outside the list give
        /// null.
        /// </summary>
        private RectTransform GetPreviewBoundaryRect(List<StepTileController> buttons,
            int placeholderIndex, int boundaryIndex)
        {
            if (boundaryIndex == placeholderIndex && PlaceholderRect != null)
            {
                return PlaceholderRect;
            }

            if (boundaryIndex < 0 || boundaryIndex >= buttons.Count)
            {
                return null;
            }

            return buttons[boundaryIndex].Rect;
        }

        public float OverDragSpeed;
        /// <summary>
        /// Full-screen background button shown in edit mode; clicking it leaves edit mode.
        /// </summary>
        [SerializeField] private Button _backgroundButton;
        /// <summary>
        /// Layout placeholder that reserves the drop slot. It is parked at sibling 0 and inactive
        /// when no drag is running.
        /// </summary>
        [SerializeField] private GameObject _tilePlaceholder;
        [SerializeField] private GameObject _transitionHandlePrefab;
        /// <summary>
        /// Draws the animation-group brackets. Every overlay call is guarded, because the field may
        /// be unassigned.
        /// </summary>
        [SerializeField] private AnimationGroupOverlayController _animationGroupOverlay;
        [SerializeField] private float _editModeSpacing;

        private bool _addStepButtonClicked;

        public bool IsTileBeingDragged => _dragTileFromIndex >= 0;

        /// <summary>
        /// Runs on each drag move. The group preview is rebuilt only when the placement or
        /// membership actually changed, because each rebuild builds preview lists and redraws
        /// brackets. _lastDragPreview is stored before the redraw, so both the preview and later
        /// moves see the new state.
        /// </summary>
        public void DragTileOverRibbon(StepTileController stepTile)
        {
            AnimationGroupDragPlacement dragPlacement = CalculateDragPlacement(stepTile, _dragTileFromIndex);
            bool visualsChanged = !_lastDragPreview.HasValue ||
                                  DragPreviewVisualsChanged(_lastDragPreview.Value, dragPlacement);
            _lastDragPreview = dragPlacement;
            if (visualsChanged)
            {
                PreviewAnimationGroupsForDrag(_dragTileFromIndex, dragPlacement);
            }
        }

        /// <summary>
        /// Two placements draw the same when their indices match and, if they carry membership
        /// state, their starting group, exit flag, entered group and entered side also match.
        /// Without membership state only the indices count.
        /// </summary>
        private static bool DragPreviewVisualsChanged(AnimationGroupDragPlacement previous,
            AnimationGroupDragPlacement next)
        {
            if (previous.PlacementIndex != next.PlacementIndex ||
                previous.AnimationGroupTargetIndex != next.AnimationGroupTargetIndex ||
                previous.HasMembershipState != next.HasMembershipState)
            {
                return true;
            }

            if (!previous.HasMembershipState)
            {
                return false;
            }

            AnimationGroupDragMembershipState previousState = previous.MembershipState;
            AnimationGroupDragMembershipState nextState = next.MembershipState;
            return previousState.StartingGroupId != nextState.StartingGroupId ||
                   previousState.StartingGroupExited != nextState.StartingGroupExited ||
                   previousState.EnteredGroupId != nextState.EnteredGroupId ||
                   previousState.EnteredSide != nextState.EnteredSide;
        }

        /// <summary>
        /// Shows the placeholder at the dragged tile's original slot when a drag begins. Negative
        /// indices mean there is no valid tile and are ignored.
        /// </summary>
        public void PreparePlaceholderForDraggedTile(int fromIndex)
        {
            if (fromIndex < 0)
            {
                return;
            }

            MovePlaceholderToPlacement(fromIndex);
        }

        /// <summary>
        /// Commits a drop. The placement is recomputed with the final cursor position, the tile
        /// goes back into Content, and _buttons is reordered to match. Stage history is cleared
        /// whenever order or group membership changes, because history indices would no longer line
        /// up. Transitions only need reconciling when the index itself moved. Returns the new
        /// index.
        /// </summary>
        public int InsertTileAtCurrentPosition(StepTileController stepTile)
        {
            int oldIndex = _buttons.IndexOf(stepTile);
            AnimationGroupDragPlacement dragPlacement = CalculateDragPlacement(stepTile, oldIndex);
            int placement = dragPlacement.PlacementIndex;

            // Slot indices map to sibling index slot + 2 while the placeholder sits inside the run
            // of tiles. Putting the tile at placement + 2, ahead of the placeholder, and then
            // parking the placeholder at sibling 0 shifts the tile to placement + 3. That is the
            // same position AddButton gives the tile at that index.
            stepTile.transform.SetParent(Content.transform);
            stepTile.transform.SetSiblingIndex(placement + 2);
            _tilePlaceholder.transform.SetSiblingIndex(0);
            _tilePlaceholder.SetActive(false);
            if (_visualPlaceholder != null)
            {
                _visualPlaceholder.gameObject.SetActive(false);
            }

            // Example: with _buttons [A,B,C,D] and B dropped at placement 3, Remove gives [A,C,D]
            // and Insert at 3 gives [A,C,D,B].
            _buttons.Remove(stepTile);
            _buttons.Insert(placement, stepTile);
            RefreshTiles();

            bool hadMembershipChange = dragPlacement.HasMembershipChange;
            if (oldIndex != placement)
            {
                JigSingleton<HistoryManager>.Instance.ClearHistory();
                _transitionController.ReconcileStepMove(oldIndex, placement);
                ReconcileAnimationGroupStepMove(oldIndex, placement, dragPlacement);
            }
            else if (oldIndex != dragPlacement.AnimationGroupTargetIndex || hadMembershipChange)
            {
                JigSingleton<HistoryManager>.Instance.ClearHistory();
                ReconcileAnimationGroupStepMove(oldIndex, placement, dragPlacement);
            }

            if (ShowRibbonOverlays)
            {
                _transitionController.RedrawAllHandles();
            }

            RedrawAnimationGroups();
            // Drag state is cleared only after reconciliation, because the CalculateDragPlacement
            // call above still needed _lastDragPreview and the from index.
            _dragTileFromIndex = -1;
            ResetDragPreviewState();
            CompleteDropTweens();
            return placement;
        }

        /// <summary>
        /// Finishes any running ribbon-shift, drop-rotation and bracket tweens at once. Tiles and
        /// brackets then sit on their final layout positions instead of animating from stale
        /// offsets.
        /// </summary>
        private void CompleteDropTweens()
        {
            _buttons?.ForEach(t =>
            {
                t?.CompleteRibbonShift();
                t?.CompleteDropRotation();
            });

            if (_animationGroupOverlay != null)
            {
                _animationGroupOverlay.CompleteBracketTweens();
            }
        }

        /// <summary>
        /// Forgets the previous placement and the preview lists. The next calculation then starts
        /// from the live groups and the starting-group membership.
        /// </summary>
        private void ResetDragPreviewState()
        {
            _lastDragPreview = null;
            _dragPreviewGroups = null;
            _dragPreviewButtons = null;
        }

        /// <summary>
        /// A membership change passes the per-group deltas to the group controller. Otherwise only
        /// a plain move from oldIndex to the chosen group target is reported.
        /// </summary>
        private void ReconcileAnimationGroupStepMove(int oldIndex, int placement,
            AnimationGroupDragPlacement dragPlacement)
        {
            if (dragPlacement.HasMembershipChange)
            {
                _animGroupController.OnStepDragged(oldIndex, placement, dragPlacement.Deltas);
            }
            else
            {
                _animGroupController.OnStepMoved(oldIndex, dragPlacement.AnimationGroupTargetIndex);
            }
        }

        /// <summary>
        /// Renumbers the active tiles from 1 in hierarchy order. This matches _buttons because the
        /// dropped tile's sibling index was set to match its list position.
        /// </summary>
        private void RefreshTiles()
        {
            StepTileController[] stepTiles = GetComponentsInChildren<StepTileController>();
            for (var i = 0; i < stepTiles.Length; i++)
            {
                stepTiles[i].SetDisplayNumberAndPreviewState(i + 1);
            }
        }

        #region Animation group preview helpers

        /// <summary>
        /// Linear search by id. It returns null with index -1 when the id is null or empty, the
        /// list is null, or no group matches. Null entries are skipped.
        /// </summary>
        private static AnimationGroup GetGroupById(IList<AnimationGroup> groups, string groupId, out int index)
        {
            index = -1;
            if (string.IsNullOrEmpty(groupId) || groups == null)
            {
                return null;
            }

            for (var i = 0; i < groups.Count; i++)
            {
                AnimationGroup group = groups[i];
                if (group?.GroupId != groupId)
                {
                    continue;
                }

                index = i;
                return group;
            }

            return null;
        }

        private AnimationGroup GetRealGroupById(string groupId)
        {
            return GetGroupById(GetAnimationGroups(), groupId, out int _);
        }

        /// <summary>
        /// Uses the real group's range from the stage data when it exists, because a preview
        /// group's indices already reflect the drop and may no longer contain the original index.
        /// </summary>
        private bool GroupContainsDraggedTile(AnimationGroup group, int fromIndex)
        {
            if (group == null || fromIndex < 0)
            {
                return false;
            }

            AnimationGroup realGroup = GetRealGroupById(group.GroupId) ?? group;
            return fromIndex >= realGroup.StartStepIndex && fromIndex <= realGroup.EndStepIndex;
        }

        /// <summary>
        /// Clamps to a valid tile index; with no tiles it returns 0.
        /// </summary>
        private int ClampDragSlot(int index)
        {
            if (_buttons == null || _buttons.Count == 0)
            {
                return 0;
            }

            return Mathf.Clamp(index, 0, _buttons.Count - 1);
        }

        /// <summary>
        /// Returns the live group's first step for the left side and its last step for the right
        /// side. When the group is not in the stage data, the given group is used instead. A side
        /// of None, or no group at all, gives 0.
        /// </summary>
        private int GetAnimationGroupBoundaryTarget(AnimationGroup group, AnimationGroupDragSide side)
        {
            AnimationGroup realGroup = GetRealGroupById(group?.GroupId) ?? group;
            if (realGroup == null)
            {
                return 0;
            }

            switch (side)
            {
                case AnimationGroupDragSide.Left:
                    return realGroup.StartStepIndex;
                case AnimationGroupDragSide.Right:
                    return realGroup.EndStepIndex;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// True when the target matches the given group's boundary on that side, which may be a
        /// preview group. Failing that, the live group's boundary is checked, so a target set
        /// before the preview shifted the group still matches.
        /// </summary>
        private bool IsAnimationGroupBoundaryTarget(AnimationGroup group, int animationTargetIndex,
            AnimationGroupDragSide side)
        {
            if (group == null)
            {
                return false;
            }

            int activeBoundary = side == AnimationGroupDragSide.Left ? group.StartStepIndex : group.EndStepIndex;
            if (animationTargetIndex == activeBoundary)
            {
                return true;
            }

            AnimationGroup realGroup = GetRealGroupById(group.GroupId);
            if (realGroup == null)
            {
                return false;
            }

            int realBoundary = side == AnimationGroupDragSide.Left ? realGroup.StartStepIndex : realGroup.EndStepIndex;
            return animationTargetIndex == realBoundary;
        }

        /// <summary>
        /// Works out where the dragged tile would land and which group state that implies. The
        /// natural index counts how many other tiles the dragged centre has passed. The early
        /// resolvers may then keep or set an earlier state. Otherwise the code tries, in order,
        /// keeping an entered group, an exit from the current group, a crossing into another group,
        /// and finally the natural index. Every path also moves the placeholder.
        /// </summary>
        private AnimationGroupDragPlacement CalculateDragPlacement(StepTileController stepTile, int fromIndex)
        {
            if (stepTile == null || _buttons == null || _buttons.Count == 0)
            {
                return new AnimationGroupDragPlacement(0, 0);
            }

            const float swapOverlapThreshold = 0.25f;

            // The layout is rebuilt first, so neighbour bounds reflect the current placeholder
            // slot.
            RectTransform contentRect = Content.GetComponent<RectTransform>();
            LayoutRebuilder.ForceRebuildLayoutImmediate(ScrollRect.content);
            // The dragged tile's centre is converted into Content's local space so it can be
            // compared with the neighbours' bounds in the same space.
            Vector3 center = stepTile.Rect.TransformPoint(stepTile.Rect.rect.center);
            float draggedContentX = contentRect.InverseTransformPoint(center).x;
            var draggedIndex = 0;
            var hoveredIndex = -1;
            var hoveredSlot = 0;

            // hoveredSlot counts the other tiles already visited, so it is the slot this tile
            // occupies once the dragged tile is left out of the order.
            for (var i = 0; i < _buttons.Count; i++)
            {
                StepTileController controller = _buttons[i];
                if (controller == null || controller == stepTile)
                {
                    continue;
                }

                GetContentXBounds(controller.Rect, contentRect, out float leftX, out float rightX);
                // Hysteresis. For a tile in front of the previous placeholder, the centre must
                // fall below 75% of the tile's width before the tile stops being counted. For
                // tiles at or after the placeholder, the centre only needs to pass 25%. With a
                // tile spanning 0 to 100, moving right swaps past it at 25, and moving back left
                // swaps again only below 75, so either way the swap happens 25% into the
                // neighbour.
                float threshold = _lastDragPreview.HasValue && hoveredSlot < _lastDragPreview.Value.PlacementIndex
                    ? 0.75f
                    : swapOverlapThreshold;
                float rightThreshold = leftX + ((rightX - leftX) * threshold);

                if (draggedContentX > rightThreshold)
                {
                    draggedIndex++;
                }

                // Records the first tile whose bounds contain the centre. It is later used to tell
                // whether the cursor is directly over a group's boundary tile.
                if (hoveredIndex < 0 && draggedContentX >= leftX && draggedContentX <= rightX)
                {
                    hoveredIndex = i;
                }

                hoveredSlot++;
            }

            // Clamped to a valid slot. The count can reach at most Count - 1, because the dragged
            // tile is skipped.
            draggedIndex = Mathf.Clamp(draggedIndex, 0, _buttons.Count - 1);
            var ctx = new DragContext(fromIndex, draggedContentX, contentRect);

            if (_earlyResolvers == null)
            {
                _earlyResolvers = new DragPlacementResolver[]
                {
                    TryResolveOutsideGroupEntryState,
                    TryKeepCurrentGroupPlaceholder,
                    TryKeepRenderedGroupEntryState
                };
            }

            // Resolvers run in order and the first that succeeds wins outright. An outside group
            // entry takes precedence over keeping the placeholder, which takes precedence over
            // keeping a rendered entry.
            for (var i = 0; i < _earlyResolvers.Length; i++)
            {
                if (_earlyResolvers[i](ctx, draggedIndex, out AnimationGroupDragPlacement earlyPlacement))
                {
                    MovePlaceholderToPlacement(earlyPlacement.PlacementIndex);
                    return earlyPlacement;
                }
            }

            int entryPlacement = draggedIndex;
            int entryAnimationTarget = draggedIndex;
            // Each later check runs only when the earlier ones failed, so at most one of
            // entry-keep, exit and crossing is true.
            bool keepingEnteredGroup =
                TryKeepGroupEntryState(ctx, draggedIndex, out entryPlacement, out entryAnimationTarget);
            int exitPlacement = draggedIndex;
            int exitAnimationTarget = draggedIndex;
            string sideExitGroupId = null;
            var sideExitSide = AnimationGroupDragSide.None;
            AnimationGroupDragMembershipState membershipState =
                GetCurrentDragMembershipState(fromIndex);
            bool foundCurrentGroupExit = !keepingEnteredGroup &&
                                         membershipState.HasCurrentGroup &&
                                         TryGetCurrentGroupBoundaryExit(ctx,
                                             out exitPlacement,
                                             out exitAnimationTarget,
                                             out sideExitGroupId,
                                             out sideExitSide);
            int crossingPlacement = draggedIndex;
            int crossingAnimationTarget = draggedIndex;
            string entryCrossingGroupId = null;
            var entryCrossingSide = AnimationGroupDragSide.None;
            bool foundGroupEntryCrossing = !keepingEnteredGroup && !foundCurrentGroupExit &&
                                           TryFindGroupCrossingEntryBand(ctx,
                                               out crossingPlacement,
                                               out crossingAnimationTarget,
                                               out entryCrossingGroupId,
                                               out entryCrossingSide);
            // Precedence chain: kept entry, then exit, then crossing, then the natural index.
            int resolvedPlacement = keepingEnteredGroup
                ? entryPlacement
                : foundCurrentGroupExit
                    ? exitPlacement
                    : foundGroupEntryCrossing
                        ? crossingPlacement
                        : draggedIndex;
            MovePlaceholderToPlacement(resolvedPlacement);
            // The target follows the same precedence. Only the natural case asks
            // CalculateAnimationGroupDragTarget, which may keep the previous target.
            int resolvedAnimationGroupTargetIndex = keepingEnteredGroup
                ? entryAnimationTarget
                : foundCurrentGroupExit
                    ? exitAnimationTarget
                    : foundGroupEntryCrossing
                        ? crossingAnimationTarget
                        : CalculateAnimationGroupDragTarget(ctx, resolvedPlacement, hoveredIndex);
            // Starts from the current membership state. For an exit or a crossing, that state is
            // replaced by the one produced when the event is fed through the reducer.
            AnimationGroupDragPlacement dragPlacement =
                CreateDragPlacementFromCurrentMembership(fromIndex, resolvedPlacement,
                    resolvedAnimationGroupTargetIndex);
            if (foundCurrentGroupExit)
            {
                dragPlacement = CreateDragPlacementFromMembershipEvent(
                    fromIndex,
                    resolvedPlacement,
                    resolvedAnimationGroupTargetIndex,
                    AnimationGroupDragMembershipEvent.Exit(sideExitGroupId, sideExitSide));
            }
            else if (foundGroupEntryCrossing)
            {
                dragPlacement = CreateDragPlacementFromMembershipEvent(
                    fromIndex,
                    resolvedPlacement,
                    resolvedAnimationGroupTargetIndex,
                    AnimationGroupDragMembershipEvent.Enter(entryCrossingGroupId, entryCrossingSide));
            }
            return dragPlacement;
        }

        /// <summary>
        /// Keeps an earlier group entry while the cursor is still over the group's drawn bracket,
        /// padded by 12 units on each side. Groups that contain the dragged tile are skipped unless
        /// they are the entered group. The entry side comes from whether the previous target sat on
        /// that group's left or right boundary. A previous exit leaves nothing to keep.
        /// </summary>
        private bool TryKeepRenderedGroupEntryState(DragContext ctx,
            int naturalPlacement, out AnimationGroupDragPlacement result)
        {
            result = default;
            if (!_lastDragPreview.HasValue || _animationGroupOverlay == null)
            {
                return false;
            }

            AnimationGroupDragPlacement previous = _lastDragPreview.Value;
            if (previous.GroupExit)
            {
                return false;
            }

            List<AnimationGroup> groups = GetCurrentDragAnimationGroups();
            if (groups == null || groups.Count == 0)
            {
                return false;
            }

            AnimationGroupDragMembershipState membershipState = GetCurrentDragMembershipState(ctx.FromIndex);
            bool overCurrentGroupExit = IsCurrentGroupExitHit(ctx);
            for (var i = 0; i < groups.Count; i++)
            {
                AnimationGroup group = groups[i];
                if (group == null ||
                    (!(membershipState.HasEnteredGroup && group.GroupId == membershipState.EnteredGroupId) &&
                     GroupContainsDraggedTile(group, ctx.FromIndex)))
                {
                    continue;
                }

                AnimationGroupDragSide entrySide =
                    GetEntrySideForAnimationTarget(group, previous.AnimationGroupTargetIndex);
                if (entrySide == AnimationGroupDragSide.None ||
                    !CanKeepStaleGroupEntry(membershipState, group.GroupId) ||
                    !_animationGroupOverlay.TryGetRenderedGroupContentXBounds(group.GroupId,
                        ctx.ContentRect, out float renderedLeftX, out float renderedRightX))
                {
                    continue;
                }

                // The 12-unit padding matches BOUNDARY_EXIT_THRESHOLD, so small overshoots past
                // the bracket ends do not drop the entry.
                bool overRenderedGroup = ctx.DraggedContentX >= renderedLeftX - 12f &&
                                         ctx.DraggedContentX <= renderedRightX + 12f;
                if (AnimationGroupDragPreview.ShouldKeepEnteredGroupState(
                        membershipState, overCurrentGroupExit, overRenderedGroup))
                {
                    int placement = ResolveGroupEntryPlacement(group, ctx.FromIndex, naturalPlacement,
                        previous.AnimationGroupTargetIndex);
                    result = CreateDragPlacementFromCurrentMembership(ctx.FromIndex, placement,
                        previous.AnimationGroupTargetIndex);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Holds the previous placement and target unchanged while the cursor stays inside the
        /// active placeholder's bounds, with no padding. It applies only when the previous preview
        /// was an exit or an entry, or had a target different from its placement; a plain move has
        /// nothing to hold. An entry must still be traceable to a group through
        /// TryGetLastEnteredGroup.
        /// </summary>
        private bool TryKeepCurrentGroupPlaceholder(
            DragContext ctx,
            int naturalPlacement,
            out AnimationGroupDragPlacement dragPlacement)
        {
            dragPlacement = default;
            if (!_lastDragPreview.HasValue || PlaceholderRect == null || !_tilePlaceholder.activeSelf)
            {
                return false;
            }

            AnimationGroupDragPlacement previous = _lastDragPreview.Value;
            if (!previous.GroupExit &&
                !previous.GroupEntry &&
                previous.AnimationGroupTargetIndex == previous.PlacementIndex)
            {
                return false;
            }

            if (previous.GroupEntry && !TryGetLastEnteredGroup(ctx.FromIndex, out _, out _))
            {
                return false;
            }

            if (!IsDraggingOverCurrentPlaceholder(ctx.DraggedContentX, ctx.ContentRect, 0f))
            {
                return false;
            }

            AnimationGroupDragMembershipState membershipState =
                GetCurrentDragMembershipState(ctx.FromIndex);
            bool overCurrentGroupExit = IsCurrentGroupExitHit(ctx);
            if (!AnimationGroupDragPreview.ShouldKeepEnteredGroupState(
                    membershipState, overCurrentGroupExit, true))
            {
                return false;
            }

            dragPlacement = CreateDragPlacementFromCurrentMembership(
                ctx.FromIndex, previous.PlacementIndex, previous.AnimationGroupTargetIndex);
            return true;
        }

        /// <summary>
        /// Looks up the live group with the same id and lets AnimationGroupDragPreview choose the
        /// slot from the previewed and live ranges.
        /// </summary>
        private int ResolveGroupEntryPlacement(AnimationGroup group, int fromIndex, int naturalPlacement,
            int animationTargetIndex)
        {
            AnimationGroup realGroup = GetRealGroupById(group?.GroupId);
            return AnimationGroupDragPreview.ResolveGroupEntryPlacement(
                group, realGroup, fromIndex, naturalPlacement, animationTargetIndex);
        }

        /// <summary>
        /// Moves the layout placeholder to a slot. Nothing happens when it is already active at
        /// that sibling index, which avoids rebuilding the layout and restarting shifts on every
        /// drag move. During a drag with a visible placeholder, tile positions are captured before
        /// the move, and the tiles are animated from there after the layout rebuild.
        /// </summary>
        private void MovePlaceholderToPlacement(int placement)
        {
            if (_tilePlaceholder == null)
            {
                return;
            }

            // Same slot-to-sibling offset as on drop.
            int siblingIndex = placement + 2;
            if (_tilePlaceholder.activeSelf && _tilePlaceholder.transform.GetSiblingIndex() == siblingIndex)
            {
                return;
            }

            // Requiring the placeholder to be active already means its first showing at drag start
            // snaps into place without animation.
            bool isDragInProgress = _dragTileFromIndex >= 0 && _tilePlaceholder.activeSelf;

            if (isDragInProgress)
            {
                SnapshotTileVisualPositions(_preShiftVisualPositions);
            }

            _tilePlaceholder.transform.SetSiblingIndex(siblingIndex);
            _tilePlaceholder.SetActive(true);
            // Rebuilding immediately updates the anchored positions now, so the shift deltas and
            // the visual placeholder use the new layout in this same frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(ScrollRect.content);
            SyncVisualPlaceholderToLayoutSlot();

            if (isDragInProgress)
            {
                ApplyTileShiftAnimations(_preShiftVisualPositions);
            }
        }

        /// <summary>
        /// Copies the layout placeholder's active state, anchored position and size onto the visual
        /// placeholder.
        /// </summary>
        private void SyncVisualPlaceholderToLayoutSlot()
        {
            if (_visualPlaceholder == null || _tilePlaceholder == null)
            {
                return;
            }

            RectTransform layoutRect = PlaceholderRect;
            if (layoutRect == null)
            {
                return;
            }

            _visualPlaceholder.gameObject.SetActive(_tilePlaceholder.activeSelf);
            _visualPlaceholder.anchoredPosition = layoutRect.anchoredPosition;
            _visualPlaceholder.sizeDelta = layoutRect.sizeDelta;
        }

        /// <summary>
        /// Records each tile's drawn position as its layout position plus its visual root offset,
        /// so a tile already mid-shift continues from where it is drawn. Tiles not parented to the
        /// scroll content are skipped.
        /// </summary>
        private void SnapshotTileVisualPositions(Dictionary<StepTileController, Vector2> dest)
        {
            dest.Clear();
            var contentTransform = ScrollRect.content;
            for (var i = 0; i < _buttons.Count; i++)
            {
                StepTileController tile = _buttons[i];
                if (tile == null || tile.transform.parent != contentTransform)
                {
                    continue;
                }
                Vector2 rampOffset = tile.VisualRoot != null ? tile.VisualRoot.anchoredPosition : Vector2.zero;
                dest[tile] = tile.Rect.anchoredPosition + rampOffset;
            }
        }

        /// <summary>
        /// Animates each tile from its old drawn position to its new layout slot by handing it the
        /// offset old minus new. Offsets shorter than half a unit are skipped. Example: a tile
        /// whose position went from x 116 to x 0 gets delta (116, 0).
        /// </summary>
        private void ApplyTileShiftAnimations(Dictionary<StepTileController, Vector2> oldVisualPositions)
        {
            var contentTransform = ScrollRect.content;
            foreach (KeyValuePair<StepTileController, Vector2> kv in oldVisualPositions)
            {
                StepTileController tile = kv.Key;
                if (tile == null || tile.transform.parent != contentTransform)
                {
                    continue;
                }

                Vector2 newPos = tile.Rect.anchoredPosition;
                Vector2 delta = kv.Value - newPos;
                if (delta.sqrMagnitude < 0.5f * 0.5f)
                {
                    continue;
                }

                tile.AnimateRibbonShift(delta, TILE_SHIFT_DURATION, Ease.OutCubic);
            }
        }

        /// <summary>
        /// Returns the placement itself, unless a previous target should be kept by
        /// TryKeepPreviousAnimationGroupDragTarget. The placement is also returned when there is no
        /// dragged tile index or there are no groups.
        /// </summary>
        private int CalculateAnimationGroupDragTarget(DragContext ctx,
            int placement, int hoveredIndex)
        {
            if (ctx.FromIndex < 0)
            {
                return placement;
            }

            List<AnimationGroup> groups = GetCurrentDragAnimationGroups();
            if (groups == null || groups.Count == 0)
            {
                return placement;
            }

            if (TryKeepPreviousAnimationGroupDragTarget(ctx, groups, placement, hoveredIndex, out int keptTarget))
            {
                return keptTarget;
            }

            return placement;
        }

        /// <summary>
        /// Finds the first group, other than the one the tile currently belongs to, whose entry
        /// band the cursor is inside on the side nearest to it. It returns that group's entry
        /// placement, boundary target, id and side.
        /// </summary>
        private bool TryFindGroupCrossingEntryBand(DragContext ctx,
            out int placement, out int target, out string groupId, out AnimationGroupDragSide groupEntrySide)
        {
            placement = 0;
            target = 0;
            groupId = null;
            groupEntrySide = AnimationGroupDragSide.None;
            List<AnimationGroup> groups = GetCurrentDragAnimationGroups();
            if (groups == null || groups.Count == 0)
            {
                return false;
            }

            AnimationGroupDragMembershipState membershipState =
                GetCurrentDragMembershipState(ctx.FromIndex);
            for (var i = 0; i < groups.Count; i++)
            {
                AnimationGroup group = groups[i];
                if (group == null ||
                    (!string.IsNullOrEmpty(membershipState.CurrentGroupId) &&
                     group.GroupId == membershipState.CurrentGroupId))
                {
                    continue;
                }

                AnimationGroupDragSide candidateSide =
                    GetGroupEntrySide(group, ctx.FromIndex, ctx.DraggedContentX, ctx.ContentRect);
                if (TestGroupEntryBandCrossed(ctx, group, candidateSide, out placement, out target))
                {
                    groupId = group.GroupId;
                    groupEntrySide = candidateSide;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A left entry requires the cursor to lie between 15% into the group's first tile and the
        /// group's right edge. A right entry requires it to lie between the group's left edge and
        /// 15% inside the group's last tile. Example: a first tile spanning 200..300 gives a left
        /// band starting at 215.
        /// </summary>
        private bool TestGroupEntryBandCrossed(DragContext ctx, AnimationGroup group,
            AnimationGroupDragSide entrySide, out int placement, out int target)
        {
            placement = 0;
            target = 0;
            if (!TryGetGroupEntryWindow(group, ctx.ContentRect,
                    out float groupLeftX, out float enterFromLeftX, out float enterFromRightX, out float groupRightX))
            {
                return false;
            }

            if (entrySide == AnimationGroupDragSide.Left)
            {
                if (ctx.DraggedContentX < enterFromLeftX || ctx.DraggedContentX > groupRightX)
                {
                    return false;
                }

                placement = ClampDragSlot(GetGroupEntryHitPlacement(group, ctx.FromIndex,
                    AnimationGroupDragSide.Left));
                target = ClampDragSlot(GetAnimationGroupBoundaryTarget(group, AnimationGroupDragSide.Left));
                return true;
            }

            if (entrySide != AnimationGroupDragSide.Right ||
                ctx.DraggedContentX > enterFromRightX || ctx.DraggedContentX < groupLeftX)
            {
                return false;
            }

            placement = ClampDragSlot(GetGroupEntryHitPlacement(group, ctx.FromIndex, AnimationGroupDragSide.Right));
            target = ClampDragSlot(GetAnimationGroupBoundaryTarget(group, AnimationGroupDragSide.Right));
            return true;
        }

        /// <summary>
        /// Normally returns the boundary placement for the side. When AnimationGroupDragPreview
        /// says the last exit boundary should be reused for this group and side, the previous
        /// target is returned instead, so re-entering right after leaving lands on the same slot.
        /// </summary>
        private int GetGroupEntryHitPlacement(AnimationGroup group, int fromIndex,
            AnimationGroupDragSide entrySide)
        {
            if (group != null && _lastDragPreview.HasValue)
            {
                AnimationGroupDragPlacement lastPreview = _lastDragPreview.Value;
                if (AnimationGroupDragPreview.ShouldUseLastExitBoundaryForEntry(
                        GetCurrentDragMembershipState(fromIndex),
                        group.GroupId,
                        entrySide))
                {
                    return lastPreview.AnimationGroupTargetIndex;
                }
            }

            return AnimationGroupDragPreview.GetGroupEntryBoundaryPlacement(group, fromIndex, entrySide);
        }

        /// <summary>
        /// Lets a crossing into another group resolve before the placeholder-keeping resolvers. The
        /// decision is delegated to AnimationGroupDragPreview, given three facts: whether a prior
        /// membership state exists, whether the tile has a current group, and whether a crossing
        /// was found.
        /// </summary>
        private bool TryResolveOutsideGroupEntryState(
            DragContext ctx,
            int naturalPlacement,
            out AnimationGroupDragPlacement dragPlacement)
        {
            dragPlacement = default;
            AnimationGroupDragMembershipState membershipState = GetCurrentDragMembershipState(ctx.FromIndex);
            int crossingPlacement = naturalPlacement;
            int crossingAnimationTarget = naturalPlacement;
            string crossingGroupId = null;
            var crossingSide = AnimationGroupDragSide.None;
            bool foundCrossing = TryFindGroupCrossingEntryBand(ctx, out crossingPlacement, out crossingAnimationTarget,
                out crossingGroupId, out crossingSide);

            if (!AnimationGroupDragPreview.ShouldResolveOutsideGroupEntryBeforePlaceholder(
                    _lastDragPreview?.HasMembershipState == true,
                    membershipState.HasCurrentGroup,
                    foundCrossing))
            {
                return false;
            }

            dragPlacement = CreateDragPlacementFromMembershipEvent(
                ctx.FromIndex,
                crossingPlacement,
                crossingAnimationTarget,
                AnimationGroupDragMembershipEvent.Enter(crossingGroupId, crossingSide));
            return true;
        }

        /// <summary>
        /// An empty id can never be kept. Otherwise the entry is kept unless
        /// AnimationGroupDragPreview says it is stale after an exit.
        /// </summary>
        private static bool CanKeepStaleGroupEntry(AnimationGroupDragMembershipState membershipState,
            string groupId)
        {
            if (string.IsNullOrEmpty(groupId))
            {
                return false;
            }

            return !AnimationGroupDragPreview.ShouldIgnoreStaleGroupEntryAfterExit(membershipState, groupId);
        }

        /// <summary>
        /// Without membership deltas a separate group target has no meaning, so the target is
        /// forced to the placement index.
        /// </summary>
        private AnimationGroupDragPlacement CreateDragPlacement(
            int placementIndex,
            int animationGroupTargetIndex,
            AnimationGroupDragMembershipState membershipState)
        {
            if (!membershipState.HasDeltas)
            {
                animationGroupTargetIndex = placementIndex;
            }

            return new AnimationGroupDragPlacement(placementIndex, animationGroupTargetIndex, membershipState);
        }

        private AnimationGroupDragPlacement CreateDragPlacementFromCurrentMembership(
            int fromIndex, int placementIndex, int animationGroupTargetIndex)
        {
            return CreateDragPlacement(placementIndex, animationGroupTargetIndex,
                GetCurrentDragMembershipState(fromIndex));
        }

        /// <summary>
        /// Applies a single enter or exit event to the current membership state through
        /// AnimationGroupDragMembershipReducer before building the placement.
        /// </summary>
        private AnimationGroupDragPlacement
            CreateDragPlacementFromMembershipEvent(
                int fromIndex,
                int placementIndex,
                int animationGroupTargetIndex,
                AnimationGroupDragMembershipEvent membershipEvent)
        {
            AnimationGroupDragMembershipState state = AnimationGroupDragMembershipReducer.Reduce(
                GetCurrentDragMembershipState(fromIndex),
                membershipEvent);
            return CreateDragPlacement(placementIndex, animationGroupTargetIndex, state);
        }

        /// <summary>
        /// Uses the state carried by the previous placement. Before one exists, it builds a
        /// starting state from the group that holds the original index, or with a null id when no
        /// group does.
        /// </summary>
        private AnimationGroupDragMembershipState GetCurrentDragMembershipState(int fromIndex)
        {
            if (_lastDragPreview.HasValue && _lastDragPreview.Value.HasMembershipState)
            {
                return _lastDragPreview.Value.MembershipState;
            }

            return AnimationGroupDragMembershipState.ForStartingGroup(GetGroupContainingIndex(fromIndex)?.GroupId);
        }

        /// <summary>
        /// Returns the first live group whose inclusive step range contains the index, or null.
        /// </summary>
        private AnimationGroup GetGroupContainingIndex(int fromIndex)
        {
            List<AnimationGroup> groups = GetAnimationGroups();
            if (groups == null)
            {
                return null;
            }

            for (var i = 0; i < groups.Count; i++)
            {
                AnimationGroup group = groups[i];
                if (group != null && fromIndex >= group.StartStepIndex && fromIndex <= group.EndStepIndex)
                {
                    return group;
                }
            }

            return null;
        }

        /// <summary>
        /// True when the placeholder is active and the cursor lies within its content-space bounds,
        /// widened by the padding on both sides.
        /// </summary>
        private bool IsDraggingOverCurrentPlaceholder(float draggedContentX,
            RectTransform contentRect, float padding)
        {
            if (PlaceholderRect == null || !_tilePlaceholder.activeSelf)
            {
                return false;
            }

            GetContentXBounds(PlaceholderRect, contentRect, out float leftX, out float rightX);
            return draggedContentX >= leftX - padding && draggedContentX <= rightX + padding;
        }

        /// <summary>
        /// Chooses the side by the nearer of the group's left and right edges, with ties going
        /// left. Without slot geometry it falls back to index order: a tile coming from before the
        /// group enters left, one from after it enters right, and one from inside gives None.
        /// </summary>
        private AnimationGroupDragSide GetGroupEntrySide(AnimationGroup group, int fromIndex,
            float draggedContentX, RectTransform contentRect)
        {
            if (group == null)
            {
                return AnimationGroupDragSide.None;
            }

            if (TryGetGroupXBounds(group, contentRect, out float leftX, out float rightX))
            {
                float distanceToLeft = Mathf.Abs(draggedContentX - leftX);
                float distanceToRight = Mathf.Abs(draggedContentX - rightX);
                return distanceToLeft <= distanceToRight
                    ? AnimationGroupDragSide.Left
                    : AnimationGroupDragSide.Right;
            }

            if (fromIndex < group.StartStepIndex)
            {
                return AnimationGroupDragSide.Left;
            }

            return fromIndex > group.EndStepIndex
                ? AnimationGroupDragSide.Right
                : AnimationGroupDragSide.None;
        }

        /// <summary>
        /// Uses computed slot geometry rather than the tiles' own rects.
        /// </summary>
        private bool TryGetGroupXBounds(AnimationGroup group, RectTransform contentRect,
            out float leftX, out float rightX)
        {
            leftX = 0f;
            rightX = 0f;
            return group != null &&
                   TryGetSlotSpanXBounds(group.StartStepIndex, group.EndStepIndex, contentRect,
                       out leftX, out rightX);
        }

        /// <summary>
        /// Returns the group's outer edges plus the two inner band limits, 15% into the first and
        /// last tiles. Example: a first tile at 200..300 and a last tile at 500..600 give 200, 215,
        /// 585 and 600.
        /// </summary>
        private bool TryGetGroupEntryWindow(AnimationGroup group, RectTransform contentRect,
            out float groupLeftX, out float enterFromLeftX, out float enterFromRightX, out float groupRightX)
        {
            groupLeftX = 0f;
            enterFromLeftX = 0f;
            enterFromRightX = 0f;
            groupRightX = 0f;
            const float groupEdgeOverlapThreshold = 0.15f;

            if (group == null ||
                !TryGetSlotXBounds(group.StartStepIndex, contentRect, out float groupStartLeft, out float groupStartRight) ||
                !TryGetSlotXBounds(group.EndStepIndex, contentRect, out float groupEndLeft, out float groupEndRight))
            {
                return false;
            }

            groupLeftX = groupStartLeft;
            enterFromLeftX = groupStartLeft + ((groupStartRight - groupStartLeft) * groupEdgeOverlapThreshold);
            enterFromRightX = groupEndRight - ((groupEndRight - groupEndLeft) * groupEdgeOverlapThreshold);
            groupRightX = groupEndRight;
            return true;
        }

        /// <summary>
        /// Keeps a previously entered group while the cursor stays near it. Three spans are tried
        /// in order, each padded by 12 units: the active placeholder, the entered group's current
        /// bounds, and then the group's bounds in a preview built from the previous placement and
        /// deltas. AnimationGroupDragPreview makes the final decision, also told whether the cursor
        /// hits the current group's exit.
        /// </summary>
        private bool TryKeepGroupEntryState(DragContext ctx, int naturalPlacement,
            out int placement, out int animationTarget)
        {
            placement = 0;
            animationTarget = 0;
            const float boundaryExitThreshold = 12f;

            if (!_lastDragPreview.HasValue ||
                _lastDragPreview.Value.GroupExit ||
                PlaceholderRect == null ||
                !_tilePlaceholder.activeSelf ||
                !TryGetLastEnteredGroup(ctx.FromIndex, out List<AnimationGroup> candidateGroups, out int candidateIndex))
            {
                return false;
            }

            AnimationGroup candidateGroup = candidateGroups[candidateIndex];
            AnimationGroupDragMembershipState membershipState =
                GetCurrentDragMembershipState(ctx.FromIndex);
            if (!CanKeepStaleGroupEntry(membershipState, candidateGroup.GroupId))
            {
                return false;
            }

            bool withinPlaceholder = IsDraggingOverCurrentPlaceholder(ctx.DraggedContentX, ctx.ContentRect,
                boundaryExitThreshold);
            if (!withinPlaceholder &&
                TryGetCurrentGroupEntryBounds(candidateGroup, ctx.FromIndex, ctx.ContentRect, out float leftX, out float rightX))
            {
                withinPlaceholder = IsCursorInsidePaddedSpan(ctx.DraggedContentX, boundaryExitThreshold,
                    leftX, rightX);
            }

            if (!withinPlaceholder)
            {
                AnimationGroupDragPlacement previousPreview = _lastDragPreview.Value;
                IReadOnlyList<AnimationGroupMembershipDelta> deltas =
                    previousPreview.Deltas ?? Array.Empty<AnimationGroupMembershipDelta>();
                if (TryGetPreviewGroupBounds(candidateGroups, candidateIndex, ctx.FromIndex,
                        previousPreview.PlacementIndex, ctx.ContentRect, deltas,
                        out leftX, out rightX))
                {
                    withinPlaceholder = IsCursorInsidePaddedSpan(ctx.DraggedContentX, boundaryExitThreshold,
                        leftX, rightX);
                }
            }

            if (!AnimationGroupDragPreview.ShouldKeepEnteredGroupState(
                    membershipState,
                    IsCurrentGroupExitHit(ctx),
                    withinPlaceholder))
            {
                return false;
            }

            placement = ResolveGroupEntryPlacement(candidateGroup, ctx.FromIndex, naturalPlacement,
                _lastDragPreview.Value.AnimationGroupTargetIndex);
            animationTarget = _lastDragPreview.Value.AnimationGroupTargetIndex;
            return true;
        }

        /// <summary>
        /// Runs the full exit test and discards its outputs.
        /// </summary>
        private bool IsCurrentGroupExitHit(DragContext ctx)
        {
            return TryGetCurrentGroupBoundaryExit(ctx, out _, out _, out _, out _);
        }

        private static bool IsCursorInsidePaddedSpan(float draggedContentX, float padding,
            float leftX, float rightX)
        {
            return draggedContentX >= leftX - padding && draggedContentX <= rightX + padding;
        }

        /// <summary>
        /// Finds the group that the previous preview entered, identified by the previous placement
        /// and target matching that group's entry placeholder. When the group is found among the
        /// drag preview groups, the returned list and index refer to that list; otherwise they
        /// refer to the live groups. Callers must index the list they get back.
        /// </summary>
        private bool TryGetLastEnteredGroup(int fromIndex, out List<AnimationGroup> groups, out int groupIndex)
        {
            groups = GetAnimationGroups();
            groupIndex = -1;
            if (groups == null || groups.Count == 0)
            {
                return false;
            }

            AnimationGroupDragMembershipState membershipState =
                GetCurrentDragMembershipState(fromIndex);
            if (!_lastDragPreview.HasValue)
            {
                return false;
            }

            AnimationGroupDragPlacement preview = _lastDragPreview.Value;

            for (var i = 0; i < groups.Count; i++)
            {
                AnimationGroup candidate = groups[i];
                if (candidate == null ||
                    (!(membershipState.HasEnteredGroup && candidate.GroupId == membershipState.EnteredGroupId) &&
                     GroupContainsDraggedTile(candidate, fromIndex)))
                {
                    continue;
                }

                if (AnimationGroupDragPreview.IsGroupEntryPlaceholderForGroup(
                        candidate, preview.PlacementIndex, preview.AnimationGroupTargetIndex))
                {
                    List<AnimationGroup> dragGroups = GetCurrentDragAnimationGroups();
                    int dragGroupIndex;
                    if (GetGroupById(dragGroups, candidate.GroupId, out dragGroupIndex) != null)
                    {
                        groups = dragGroups;
                        groupIndex = dragGroupIndex;
                    }
                    else
                    {
                        groupIndex = i;
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Current on-screen span of an entered group. Drawn bracket bounds are preferred.
        /// Otherwise the span runs from the placeholder to the group's far edge tile. Left or right
        /// is chosen from the previous target, or, when that target is neither boundary, from the
        /// side the dragged tile came from. Returns false for ranges outside the tile list or a
        /// missing edge rect.
        /// </summary>
        private bool TryGetCurrentGroupEntryBounds(AnimationGroup group,
            int fromIndex, RectTransform contentRect, out float leftX, out float rightX)
        {
            leftX = 0f;
            rightX = 0f;
            if (group == null || PlaceholderRect == null ||
                group.StartStepIndex < 0 || group.EndStepIndex >= _buttons.Count)
            {
                return false;
            }

            if (_animationGroupOverlay != null &&
                _animationGroupOverlay.TryGetRenderedGroupContentXBounds(group.GroupId, contentRect,
                    out leftX, out rightX))
            {
                return true;
            }

            int animationGroupTargetIndex =
                _lastDragPreview.HasValue ? _lastDragPreview.Value.AnimationGroupTargetIndex : -1;
            if (animationGroupTargetIndex == group.StartStepIndex ||
                (animationGroupTargetIndex != group.EndStepIndex && fromIndex < group.StartStepIndex))
            {
                RectTransform otherEdgeRect = GetCurrentDragBoundaryRect(group.EndStepIndex);
                if (otherEdgeRect == null)
                {
                    return false;
                }

                GetContentXSpan(PlaceholderRect, otherEdgeRect, contentRect, out leftX, out rightX);
                return true;
            }

            if (animationGroupTargetIndex == group.EndStepIndex ||
                (animationGroupTargetIndex != group.StartStepIndex && fromIndex > group.EndStepIndex))
            {
                RectTransform otherEdgeRect = GetCurrentDragBoundaryRect(group.StartStepIndex);
                if (otherEdgeRect == null)
                {
                    return false;
                }

                GetContentXSpan(otherEdgeRect, PlaceholderRect, contentRect, out leftX, out rightX);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Tests whether the cursor has left the group the tile currently belongs to, checking the
        /// left edge before the right. Once a group has been entered in this drag, the previewed
        /// group and the previous placement describe where the tile sits. Otherwise the live group
        /// and the original index do.
        /// </summary>
        private bool TryGetCurrentGroupBoundaryExit(DragContext ctx,
            out int placement, out int animationTarget,
            out string groupId, out AnimationGroupDragSide exitSide)
        {
            placement = 0;
            animationTarget = 0;
            groupId = null;
            exitSide = AnimationGroupDragSide.None;
            if (ctx.FromIndex < 0 || !_lastDragPreview.HasValue)
            {
                return false;
            }

            AnimationGroupDragMembershipState membershipState =
                GetCurrentDragMembershipState(ctx.FromIndex);
            if (!membershipState.HasCurrentGroup)
            {
                return false;
            }

            List<AnimationGroup> groups = GetCurrentDragAnimationGroups();
            AnimationGroup group = GetGroupById(groups, membershipState.CurrentGroupId, out int groupIndex);
            if (group == null)
            {
                return false;
            }

            // An entered group's previewed range includes the dragged tile's slot, so its geometry
            // is used; otherwise the live group's range is used.
            AnimationGroup boundaryGeometryGroup =
                membershipState.HasEnteredGroup
                    ? group
                    : GetRealGroupById(membershipState.CurrentGroupId) ?? group;
            int draggedIndexInGroup = membershipState.HasEnteredGroup && _lastDragPreview.HasValue
                ? _lastDragPreview.Value.PlacementIndex
                : ctx.FromIndex;

            if (TrySideExit(ctx, boundaryGeometryGroup, groups, groupIndex, draggedIndexInGroup,
                    AnimationGroupDragSide.Left, out placement, out animationTarget))
            {
                groupId = group.GroupId;
                exitSide = AnimationGroupDragSide.Left;
                return true;
            }

            if (TrySideExit(ctx, boundaryGeometryGroup, groups, groupIndex, draggedIndexInGroup,
                    AnimationGroupDragSide.Right, out placement, out animationTarget))
            {
                groupId = group.GroupId;
                exitSide = AnimationGroupDragSide.Right;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Computes the slot just outside the group on the given side and checks whether the cursor
        /// is past that edge. If so, it returns that slot, with the edge as the target. A repeated
        /// exit at the same edge keeps the previous placement while the cursor is still over the
        /// exit placeholder.
        /// </summary>
        private bool TrySideExit(DragContext ctx, AnimationGroup group,
            List<AnimationGroup> boundaryGroups, int boundaryGroupIndex, int draggedIndexInGroup,
            AnimationGroupDragSide side, out int placement, out int animationTarget)
        {
            int edgePlacement = AnimationGroupDragPreview.GetGroupExitPlacement(
                group,
                draggedIndexInGroup,
                side,
                _buttons?.Count ?? 0);
            if (!ShouldPlaceOutsideGroup(ctx, boundaryGroups, boundaryGroupIndex,
                    edgePlacement, edgePlacement, side == AnimationGroupDragSide.Left))
            {
                placement = 0;
                animationTarget = 0;
                return false;
            }

            bool previouslyExit = WasLastGroupExit(edgePlacement);
            bool keepExit = IsStillOverGroupExitPlaceholder(edgePlacement, ctx.DraggedContentX, ctx.ContentRect);
            placement = ResolveGroupExitPlacement(edgePlacement, previouslyExit, keepExit);
            animationTarget = edgePlacement;
            return true;
        }

        private int ResolveGroupExitPlacement(int edgePlacement, bool wasExit, bool keepExit)
        {
            // All three conditions must hold, and the previous preview's placement is read only
            // when a previous preview exists.
            bool previouslyInsideGroupHysteresis = wasExit && keepExit && _lastDragPreview.HasValue;
            return previouslyInsideGroupHysteresis
                ? _lastDragPreview.Value.PlacementIndex
                : edgePlacement;
        }

        private bool WasLastGroupExit(int animationTargetIndex)
        {
            return _lastDragPreview.HasValue &&
                   _lastDragPreview.Value.GroupExit &&
                   _lastDragPreview.Value.AnimationGroupTargetIndex == animationTargetIndex;
        }

        private bool IsStillOverGroupExitPlaceholder(int animationTargetIndex,
            float draggedContentX, RectTransform contentRect)
        {
            return _lastDragPreview.HasValue &&
                   _lastDragPreview.Value.GroupExit &&
                   _lastDragPreview.Value.AnimationGroupTargetIndex == animationTargetIndex &&
                   PlaceholderRect != null &&
                   _tilePlaceholder.activeSelf &&
                   IsDraggingOverCurrentPlaceholder(draggedContentX, contentRect,
                       BOUNDARY_EXIT_THRESHOLD);
        }

        /// <summary>
        /// Decides whether the cursor is outside the group on one side. After an earlier exit at
        /// the same edge, the tile stays outside while the cursor is over the exit placeholder.
        /// Next come the previewed group bounds, then the remaining group bounds; with either, the
        /// cursor must come 12 units inside the edge before it counts as back in. Otherwise a fresh
        /// exit needs the cursor within 15% of the edge tile's width from the edge.
        /// </summary>
        private bool ShouldPlaceOutsideGroup(DragContext ctx,
            List<AnimationGroup> groups, int groupIndex, int placementIndex,
            int animationTargetIndex, bool checkLeftEdge)
        {
            const float boundaryExitThreshold = 12f;
            const float groupEdgeOverlapThreshold = 0.15f;

            bool previouslyGroupExit = WasLastGroupExit(animationTargetIndex);
            if (previouslyGroupExit &&
                IsStillOverGroupExitPlaceholder(animationTargetIndex, ctx.DraggedContentX, ctx.ContentRect))
            {
                return true;
            }

            // The exit delta takes the dragged tile out of its starting group in this preview.
            if (previouslyGroupExit &&
                TryGetPreviewGroupBounds(groups, groupIndex, ctx.FromIndex, placementIndex, ctx.ContentRect,
                    GetGroupExitPreviewDeltas(ctx.FromIndex), out float previewLeftX, out float previewRightX))
            {
                // Example: a previewed group starting at x 300 keeps the left exit until the
                // cursor reaches 312.
                return checkLeftEdge
                    ? ctx.DraggedContentX < previewLeftX + boundaryExitThreshold
                    : ctx.DraggedContentX > previewRightX - boundaryExitThreshold;
            }

            if (previouslyGroupExit &&
                TryGetRemainingGroupBounds(groups[groupIndex], ctx.FromIndex, ctx.ContentRect,
                    out float remainingLeftX, out float remainingRightX))
            {
                return checkLeftEdge
                    ? ctx.DraggedContentX < remainingLeftX + boundaryExitThreshold
                    : ctx.DraggedContentX > remainingRightX - boundaryExitThreshold;
            }

            AnimationGroup group = groups[groupIndex];
            if (!TryGetSlotXBounds(group.StartStepIndex, ctx.ContentRect,
                    out float groupStartLeftX, out float groupStartRightX) ||
                !TryGetSlotXBounds(group.EndStepIndex, ctx.ContentRect,
                    out float groupEndLeftX, out float groupEndRightX))
            {
                return false;
            }

            // Example: a left edge tile spanning 400..500 gives an overlap of 15, so a left exit
            // needs the cursor below 415.
            float overlap = checkLeftEdge
                ? (groupStartRightX - groupStartLeftX) * groupEdgeOverlapThreshold
                : (groupEndRightX - groupEndLeftX) * groupEdgeOverlapThreshold;

            return checkLeftEdge
                ? ctx.DraggedContentX < groupStartLeftX + overlap
                : ctx.DraggedContentX > groupEndRightX - overlap;
        }

        /// <summary>
        /// Bounds of the part of the group that is left once the dragged tile is taken out, using
        /// AnimationGroupDragPreview's range.
        /// </summary>
        private bool TryGetRemainingGroupBounds(AnimationGroup group, int fromIndex, RectTransform contentRect,
            out float leftX, out float rightX)
        {
            leftX = 0f;
            rightX = 0f;
            return group != null &&
                   AnimationGroupDragPreview.TryGetRemainingGroupRange(group, fromIndex,
                       out int remainingStartIndex, out int remainingEndIndex) &&
                   TryGetSlotSpanXBounds(remainingStartIndex, remainingEndIndex, contentRect,
                       out leftX, out rightX);
        }

        /// <summary>
        /// Computes a slot's bounds from the first non-dragged tile, assuming equal tile widths and
        /// the layout group's spacing between tiles. Example: a first tile at slot 0 spanning
        /// 0..100 with spacing 16 puts slot 3 at 348..448.
        /// </summary>
        private bool TryGetSlotXBounds(int slot, RectTransform contentRect,
            out float leftX, out float rightX)
        {
            leftX = 0f;
            rightX = 0f;
            StepTileController first = null;
            for (var i = 0; i < _buttons.Count; i++)
            {
                if (i == _dragTileFromIndex || _buttons[i] == null)
                {
                    continue;
                }

                first = _buttons[i];
                break;
            }

            if (first == null)
            {
                return false;
            }

            // Subtracting 2 matches the slot offset used when positioning the placeholder.
            int firstSlot = first.transform.GetSiblingIndex() - 2;
            GetContentXBounds(first.Rect, contentRect, out float firstLeft, out float firstRight);
            float width = firstRight - firstLeft;
            float spacing = LayoutGroup != null ? LayoutGroup.spacing : 0f;
            leftX = firstLeft + ((slot - firstSlot) * (width + spacing));
            rightX = leftX + width;
            return true;
        }

        /// <summary>
        /// Keeps the previous group target when the natural placement has moved but the cursor is
        /// still over the group whose boundary that target named. A group is skipped in two cases.
        /// First, when the placement lies outside the boundary, the cursor is not on the boundary
        /// tile, and the cursor is not over the entry placeholder. Second, when the cursor is more
        /// than 12 units outside the previewed group span.
        /// </summary>
        private bool TryKeepPreviousAnimationGroupDragTarget(DragContext ctx,
            List<AnimationGroup> groups, int placement, int hoveredIndex, out int target)
        {
            target = placement;
            if (!_lastDragPreview.HasValue ||
                _lastDragPreview.Value.AnimationGroupTargetIndex == placement)
            {
                return false;
            }

            const float boundaryExitThreshold = 12f;
            AnimationGroupDragPlacement previousPreview = _lastDragPreview.Value;
            for (var i = 0; i < groups.Count; i++)
            {
                AnimationGroup group = groups[i];
                if (group == null ||
                    GroupContainsDraggedTile(group, ctx.FromIndex))
                {
                    continue;
                }

                AnimationGroupDragSide entrySide =
                    GetEntrySideForAnimationTarget(group, previousPreview.AnimationGroupTargetIndex);
                if (entrySide != AnimationGroupDragSide.Left &&
                    entrySide != AnimationGroupDragSide.Right)
                {
                    continue;
                }

                int activeBoundary = entrySide == AnimationGroupDragSide.Left
                    ? group.StartStepIndex
                    : group.EndStepIndex;
                // The slot just outside the active boundary, where the entry placeholder sat for
                // this side.
                int lastSidePlaceholder = entrySide == AnimationGroupDragSide.Left
                    ? activeBoundary - 1
                    : activeBoundary + 1;
                // True when the natural placement lies beyond the active boundary on the entry
                // side.
                bool naturallyOutsideGroupEntry = entrySide == AnimationGroupDragSide.Left
                    ? placement < activeBoundary
                    : placement > activeBoundary;
                if (naturallyOutsideGroupEntry && hoveredIndex != activeBoundary &&
                    !IsStillOverGroupEntryPlaceholder(lastSidePlaceholder, activeBoundary,
                        ctx.DraggedContentX, ctx.ContentRect))
                {
                    continue;
                }

                IReadOnlyList<AnimationGroupMembershipDelta> deltas =
                    previousPreview.Deltas ?? Array.Empty<AnimationGroupMembershipDelta>();
                if (!TryGetPreviewGroupBounds(groups, i, ctx.FromIndex,
                        placement, ctx.ContentRect, deltas,
                        out float secondaryLeftX, out float secondaryRightX))
                {
                    continue;
                }

                // Allows up to 12 units outside the previewed span before the kept target is
                // dropped.
                if (ctx.DraggedContentX < secondaryLeftX - boundaryExitThreshold ||
                    ctx.DraggedContentX > secondaryRightX + boundaryExitThreshold)
                {
                    continue;
                }

                target = previousPreview.AnimationGroupTargetIndex;
                return true;
            }

            return false;
        }

        /// <summary>
        /// True only when the previous preview was not an exit, used exactly this placement and
        /// target, and the cursor is still within 12 units of the active placeholder.
        /// </summary>
        private bool IsStillOverGroupEntryPlaceholder(int placementIndex,
            int animationTargetIndex, float draggedContentX, RectTransform contentRect)
        {
            return _lastDragPreview.HasValue &&
                   !_lastDragPreview.Value.GroupExit &&
                   _lastDragPreview.Value.PlacementIndex == placementIndex &&
                   _lastDragPreview.Value.AnimationGroupTargetIndex == animationTargetIndex &&
                   PlaceholderRect != null &&
                   _tilePlaceholder.activeSelf &&
                   IsDraggingOverCurrentPlaceholder(draggedContentX, contentRect,
                       BOUNDARY_EXIT_THRESHOLD);
        }

        /// <summary>
        /// Builds a preview of the drop and measures the span the given group would have in it. The
        /// group is matched by id in the preview, or by index when it has no id. Its start and end
        /// rects come from the previewed order, with the placeholder standing in for the dragged
        /// tile.
        /// </summary>
        private bool TryGetPreviewGroupBounds(
            List<AnimationGroup> groups,
            int groupIndex,
            int fromIndex,
            int placement,
            RectTransform contentRect,
            IReadOnlyList<AnimationGroupMembershipDelta> deltas,
            out float leftX,
            out float rightX)
        {
            leftX = 0f;
            rightX = 0f;
            if (groupIndex < 0 || groupIndex >= groups.Count)
            {
                return false;
            }

            List<AnimationGroup> previewGroups;
            List<StepTileController> previewButtons;
            if (!TryBuildDragPreview(groups, fromIndex, placement, deltas,
                    out previewGroups, out previewButtons))
            {
                return false;
            }

            string sourceGroupId = groups[groupIndex]?.GroupId;
            AnimationGroup group;
            if (!string.IsNullOrEmpty(sourceGroupId))
            {
                if (!AnimationGroupDragPreview.TryGetGroupById(previewGroups, sourceGroupId, out group))
                {
                    return false;
                }
            }
            else if (groupIndex < previewGroups.Count)
            {
                group = previewGroups[groupIndex];
            }
            else
            {
                return false;
            }

            if (group == null)
            {
                return false;
            }

            RectTransform startRect = GetPreviewBoundaryRect(previewButtons, placement, group.StartStepIndex);
            RectTransform endRect = GetPreviewBoundaryRect(previewButtons, placement, group.EndStepIndex);
            if (startRect == null || endRect == null)
            {
                return false;
            }

            GetContentXSpan(startRect, endRect, contentRect, out leftX, out rightX);
            return true;
        }

        /// <summary>
        /// Applies the drag to the groups through AnimationGroupDragIntentApplier, keeping
        /// single-step groups, and reorders a copy of the tile list. Returns false when no preview
        /// groups come back or when the from index is outside the list.
        /// </summary>
        private bool TryBuildDragPreview(List<AnimationGroup> groups, int fromIndex,
            int placementIndex, IReadOnlyList<AnimationGroupMembershipDelta> deltas,
            out List<AnimationGroup> previewGroups, out List<StepTileController> previewButtons)
        {
            previewGroups = AnimationGroupDragIntentApplier.Apply(groups, fromIndex, placementIndex, deltas,
                PreviewCollapsePolicy.KeepSingleStepGroups);

            // A copy, so reordering never touches the live tile list.
            previewButtons = new List<StepTileController>(_buttons);
            if (previewGroups == null || fromIndex < 0 || fromIndex >= previewButtons.Count)
            {
                return false;
            }

            StepTileController draggedTile = previewButtons[fromIndex];
            previewButtons.RemoveAt(fromIndex);
            // Clamped to the shortened list, so a placement past the end appends.
            previewButtons.Insert(Mathf.Clamp(placementIndex, 0, previewButtons.Count), draggedTile);

            return true;
        }

        /// <summary>
        /// A single exit delta for the group holding the original index, or none when the tile
        /// started outside any group.
        /// </summary>
        private IReadOnlyList<AnimationGroupMembershipDelta> GetGroupExitPreviewDeltas(int fromIndex)
        {
            AnimationGroup group = GetGroupContainingIndex(fromIndex);
            if (group == null)
            {
                return Array.Empty<AnimationGroupMembershipDelta>();
            }

            return new[] { AnimationGroupMembershipDelta.Exit(group.GroupId) };
        }

        /// <summary>
        /// Prefers the previewed order while a drag preview exists, so edge rects match the drawn
        /// layout; otherwise reads the live tile list.
        /// </summary>
        private RectTransform GetCurrentDragBoundaryRect(int boundaryIndex)
        {
            if (_dragPreviewButtons != null)
            {
                return GetPreviewBoundaryRect(_dragPreviewButtons,
                    _lastDragPreview.HasValue ? _lastDragPreview.Value.PlacementIndex : -1,
                    boundaryIndex);
            }

            if (boundaryIndex < 0 || boundaryIndex >= _buttons.Count)
            {
                return null;
            }

            return _buttons[boundaryIndex].Rect;
        }

        /// <summary>
        /// Left is tested before Right, so a one-step group whose start and end both equal the
        /// target reports Left.
        /// </summary>
        private AnimationGroupDragSide GetEntrySideForAnimationTarget(AnimationGroup group,
            int animationTargetIndex)
        {
            if (group == null)
            {
                return AnimationGroupDragSide.None;
            }

            if (IsAnimationGroupBoundaryTarget(group, animationTargetIndex, AnimationGroupDragSide.Left))
            {
                return AnimationGroupDragSide.Left;
            }

            return IsAnimationGroupBoundaryTarget(group, animationTargetIndex, AnimationGroupDragSide.Right)
                ? AnimationGroupDragSide.Right
                : AnimationGroupDragSide.None;
        }

        /// <summary>
        /// Shared corner buffer, so bound queries do not allocate. GetWorldCorners fills
        /// bottom-left at index 0 and top-right at index 2.
        /// </summary>
        private static readonly Vector3[] s_dragCorners = new Vector3[4];

        /// <summary>
        /// Converts a rect's world corners into the content's local space and returns its left and
        /// right x there.
        /// </summary>
        private static void GetContentXBounds(RectTransform rect, RectTransform contentRect,
            out float leftX, out float rightX)
        {
            rect.GetWorldCorners(s_dragCorners);
            leftX = contentRect.InverseTransformPoint(s_dragCorners[0]).x;
            rightX = contentRect.InverseTransformPoint(s_dragCorners[2]).x;
        }

        /// <summary>
        /// Takes the left x of one rect and the right x of another, giving the span between them.
        /// </summary>
        private static void GetContentXSpan(RectTransform leftRect, RectTransform rightRect,
            RectTransform contentRect, out float leftX, out float rightX)
        {
            GetContentXBounds(leftRect, contentRect, out leftX, out float _);
            GetContentXBounds(rightRect, contentRect, out float _, out rightX);
        }

        /// <summary>
        /// Left edge of the start slot and right edge of the end slot.
        /// </summary>
        private bool TryGetSlotSpanXBounds(int startSlot, int endSlot, RectTransform contentRect,
            out float leftX, out float rightX)
        {
            leftX = 0f;
            rightX = 0f;
            return TryGetSlotXBounds(startSlot, contentRect, out leftX, out _) &&
                   TryGetSlotXBounds(endSlot, contentRect, out _, out rightX);
        }

        /// <summary>
        /// Shows how the groups would look once a tile is removed. It reconciles a cloned group
        /// list and a copied tile list, then redraws the overlay with no placeholder slot. The
        /// index must be valid for the tile list, because RemoveAt throws otherwise.
        /// </summary>
        public void PreviewAnimationGroupsAfterDelete(int buttonIndex)
        {
            if (_animationGroupOverlay == null || !ShowRibbonOverlays)
            {
                return;
            }

            List<AnimationGroup> groups = GetAnimationGroups();
            if (groups == null || groups.Count == 0)
            {
                return;
            }

            // Works on a clone, so a preview does not change the stage data.
            List<AnimationGroup> previewGroups = groups.Clone();
            AnimationGroupReconciler.OnStepWillBeDeleted(previewGroups, buttonIndex);
            var previewButtons = new List<StepTileController>(_buttons);
            previewButtons.RemoveAt(buttonIndex);
            _animationGroupOverlay.Redraw(previewGroups, previewButtons, -1);
        }

        /// <summary>
        /// Stores the preview lists even when overlays are hidden, so hit-testing during the drag
        /// still uses the previewed geometry; only the bracket redraw depends on the overlay being
        /// shown. A failed preview clears both lists.
        /// </summary>
        private void PreviewAnimationGroupsForDrag(int fromIndex,
            AnimationGroupDragPlacement dragPlacement)
        {
            List<AnimationGroup> groups = GetAnimationGroups();
            if (groups == null)
            {
                _dragPreviewGroups = null;
                _dragPreviewButtons = null;
                return;
            }

            List<AnimationGroup> previewGroups;
            List<StepTileController> previewButtons;
            if (!TryBuildDragPreview(groups, fromIndex, dragPlacement.PlacementIndex,
                    dragPlacement.Deltas ?? Array.Empty<AnimationGroupMembershipDelta>(),
                    out previewGroups, out previewButtons))
            {
                _dragPreviewGroups = null;
                _dragPreviewButtons = null;
                return;
            }

            _dragPreviewGroups = previewGroups;
            _dragPreviewButtons = previewButtons;

            if (_animationGroupOverlay == null || !ShowRibbonOverlays)
            {
                return;
            }

            // The placement index and the placeholder rect let the overlay draw brackets around
            // the previewed slot.
            _animationGroupOverlay.Redraw(previewGroups, previewButtons,
                dragPlacement.PlacementIndex, PlaceholderRect);
        }

        #endregion

        public TransitionSelectionState TransitionSelection => _transitionSelection;
        public AnimationGroupSelectionState AnimGroupSelection => _animGroupSelection;
        public AnimationGroupLifecycleState AnimGroupLifecycle => _animGroupLifecycle;
        public StepSelectionState StepSelection => _stepSelection;
        public AddStepButtonController AddStepButtonController => _addStepButtonController;
        public List<StepTileController> Buttons => _buttons;

        /// <summary>
        /// iPad gets its own edit spacing value.
        /// </summary>
        private float EditModeSpacing
        {
            get
            {
                return JigSingleton<GameManager>.Instance.CurrentDevice != DeviceCategory.Ipad
                    ? _editModeSpacing
                    : _editModeSpacingIPad;
            }
        }

        [SerializeField] private float _nonEditModeSpacing = 16f;
        [SerializeField] private float _editModeSpacingIPad = 6f;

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

        private RectTransform _rect;

        /// <summary>
        /// Tile currently shown as the selected step. SelectButton deselects it before replacing
        /// it.
        /// </summary>
        public StepTileController CurrentStep;
        public bool IsRemovingTile => _isRemovingTile;

        /// <summary>
        /// Transition handles and group brackets are shown on every device category except the two
        /// phone categories. With no GameManager it defaults to showing them.
        /// </summary>
        private bool ShowRibbonOverlays
        {
            get
            {
                if (JigSingleton<GameManager>.Instance == null)
                {
                    return true;
                }

                DeviceCategory device = JigSingleton<GameManager>.Instance.CurrentDevice;
                return device != DeviceCategory.Iphone && device != DeviceCategory.IphoneX;
            }
        }

        /// <summary>
        /// Creates the shared selection and lifecycle states and the two controllers that use them,
        /// hands the states to the properties panel and the group overlay, and subscribes to their
        /// events. OnDestroy removes the same subscriptions. Step selection is handed to the
        /// properties panel only when a panel exists.
        /// </summary>
        public override void Awake()
        {
            base.Awake();
            _rect = GetComponent<RectTransform>();

            // Remembers across sessions whether the add-step button was ever clicked; that flag
            // keeps the nudge hidden.
            _addStepButtonClicked = PlayerPrefs.GetInt("AddStepButtonClicked") > 0;

            _transitionSelection = new TransitionSelectionState();
            _transitionLifecycle = new TransitionLifecycleState();
            // The controllers are added at runtime to this GameObject and initialised with the
            // shared states before anything uses them.
            _transitionController = gameObject.AddComponent<StepTransitionController>();
            _transitionController.Init(_transitionSelection, _transitionLifecycle, _transitionHandlePrefab);

            _animGroupSelection = new AnimationGroupSelectionState();
            _animGroupLifecycle = new AnimationGroupLifecycleState();
            _animGroupController = gameObject.AddComponent<AnimationGroupController>();
            _animGroupController.Init(_animGroupSelection);
            IAdvancedToolsPanel properties = JigSingleton<UIController>.Instance != null
                ? JigSingleton<UIController>.Instance.MainCanvasController.WorkspaceController.PropertiesPanel
                : null;
            properties?.InitTransitions(_transitionSelection, _transitionLifecycle);
            properties?.InitAnimationGroups(_animGroupSelection, _animGroupLifecycle);

            if (_animationGroupOverlay != null)
            {
                _animationGroupOverlay.InitAnimationSelection(_animGroupSelection, _animGroupLifecycle);
            }

            _animGroupLifecycle.GroupAdded += OnAnimGroupAddedOrRemoved;
            _animGroupLifecycle.GroupRemoved += OnAnimGroupAddedOrRemoved;
            _animGroupLifecycle.DataChanged += RefreshAnimationGroupVisuals;
            _animGroupSelection.SelectionChanged += OnAnimGroupSelectionChanged;

            _stepSelection = new StepSelectionState();
            _stepSelection.MultiSelectionChanged += OnStepMultiSelectionChanged;
            _stepSelection.SelectionCleared += OnStepMultiSelectionCleared;

            // These handlers clear step multi-selection whenever a transition or a group is
            // selected, so only one kind of selection is active at a time.
            _transitionSelection.SelectionChanged += OnTransitionSelectedClearStepMulti;
            _transitionSelection.MultiSelectionChanged += OnTransitionMultiSelectedClearStepMulti;
            _transitionSelection.SelectionCleared += OnTransitionClearedClearStepMulti;
            _animGroupSelection.SelectionChanged += OnAnimGroupSelectedClearStepMulti;

            if (properties == null)
            {
                return;
            }

            properties.InitStepSelection(_stepSelection);
        }

        private void OnDestroy()
        {
            if (_animGroupLifecycle != null)
            {
                _animGroupLifecycle.GroupAdded -= OnAnimGroupAddedOrRemoved;
                _animGroupLifecycle.GroupRemoved -= OnAnimGroupAddedOrRemoved;
                _animGroupLifecycle.DataChanged -= RefreshAnimationGroupVisuals;
            }

            if (_animGroupSelection != null)
            {
                _animGroupSelection.SelectionChanged -= OnAnimGroupSelectionChanged;
                _animGroupSelection.SelectionChanged -= OnAnimGroupSelectedClearStepMulti;
            }

            if (_stepSelection != null)
            {
                _stepSelection.MultiSelectionChanged -= OnStepMultiSelectionChanged;
                _stepSelection.SelectionCleared -= OnStepMultiSelectionCleared;
            }

            if (_transitionSelection != null)
            {
                _transitionSelection.SelectionChanged -= OnTransitionSelectedClearStepMulti;
                _transitionSelection.MultiSelectionChanged -= OnTransitionMultiSelectedClearStepMulti;
                _transitionSelection.SelectionCleared -= OnTransitionClearedClearStepMulti;
            }
        }

        private void OnAnimGroupAddedOrRemoved(string uid)
        {
            RedrawAnimationGroups();
        }

        /// <summary>
        /// Selecting a group turns on edit mode if it is not already on, and selects the group's
        /// first step.
        /// </summary>
        private void OnAnimGroupSelectionChanged(AnimationGroup group)
        {
            if (!IsRemovingTile)
            {
                SetEditMode(true);
            }

            if (group != null)
            {
                SelectStage(group.StartStepIndex);
            }
        }

        /// <summary>
        /// On desktop, the scroll view's horizontal offsets are set to the properties panel width
        /// plus 20.
        /// </summary>
        private void Start()
        {
            if (JigSingleton<GameManager>.Instance.CurrentDevice == DeviceCategory.Desktop)
            {
                _scrollViewRectTransform.SetOffsetLeftRight(
                    JigSingleton<UIController>.Instance.MainCanvasController.WorkspaceController.PropertiesPanel.Width +
                    OFFSET_FROM_PROPERTY_PANEL);
            }
        }

        /// <summary>
        /// Rebuilds every tile from StageManager's stages. addBlankStage false stops ResetRibbon
        /// from calling back into this method. Tweens run at the fast speed until
        /// SetThumbnailForAllStages restores the slow speed at its end. When there are no stages,
        /// CreateInitialBlankStage is called first.
        /// </summary>
        private void PopulateRibbon()
        {
            ResetRibbon(addBlankStage: false);
            JigSingleton<GameManager>.Instance.TweenSpeed = GlobalSettings.TweenSuperFast;

            if (JigSingleton<StageManager>.Instance.Stages.Count == 0)
            {
                JigSingleton<StageManager>.Instance.CreateInitialBlankStage();
            }

            for (var i = 0; i < JigSingleton<StageManager>.Instance.Stages.Count; i++)
            {
                AddButton();
            }

            SetCustomViewpointIcons(JigSingleton<StageManager>.Instance.Stages);
            if (ShowRibbonOverlays)
            {
                _transitionController.RedrawAllHandles();
            }

            // Layout is rebuilt before the group brackets are drawn, so they measure the final
            // tile positions.
            LayoutRebuilder.ForceRebuildLayoutImmediate(ScrollRect.content);
            RedrawAnimationGroups();
            StartCoroutine(SetThumbnailForAllStages());
        }

        /// <summary>
        /// Sets interactable on every button in the ribbon's hierarchy, plus the add button.
        /// </summary>
        public void SetInteractable(bool interactable)
        {
            JigButton[] myButtons = GetComponentsInChildren<JigButton>();
            foreach (JigButton b in myButtons)
            {
                b.interactable = interactable;
            }

            AddStepButton.interactable = interactable;
        }

        /// <summary>
        /// When the content is wider than the viewport, the edit button is placed from half the
        /// viewport width minus 20. Otherwise it follows half the content width.
        /// </summary>
        public void UpdateEditButtonPosition()
        {
            if (ScrollRect.content.rect.size.x > _scrollViewRectTransform.rect.size.x)
            {
                _editButtonRect.anchoredPosition = new Vector2(-_scrollViewRectTransform.rect.size.x / 2
                    - OFFSET_FROM_PROPERTY_PANEL, _editButtonRect.anchoredPosition.y);
            }
            else
            {
                _editButtonRect.anchoredPosition = new Vector2(-ScrollRect.content.rect.size.x / 2,
                    _editButtonRect.anchoredPosition.y);
            }
        }

        /// <summary>
        /// Punches tiles for the given stages in runs that spread out from startIndex. When the
        /// first index is not before startIndex and the last index is after it, the tiles punch in
        /// the given order. When the last index is before startIndex, they punch in reverse. When
        /// the last index equals startIndex and the first is not before it, nothing runs.
        /// </summary>
        public void DoPunchScaleOnTiles(int startIndex, List<StageData> targetStages)
        {
            if (targetStages == null || !targetStages.Any())
            {
                return;
            }

            // Each stage becomes its index in StageManager's list, keeping the order of the given
            // list.
            int[] stagesIndex = targetStages
                .Where(s => s != null)
                .Select(s => JigSingleton<StageManager>.Instance.Stages.IndexOf(s))
                .ToArray();

            if (!stagesIndex.Any())
            {
                return;
            }

            // When the indices straddle startIndex, the runs are built as continuous ranges from
            // the first index up to startIndex and from startIndex to the last index. Example:
            // startIndex 3 with indices 1..5 punches 2 then 1 in one run, and 4 then 5 in the
            // other.
            if (stagesIndex.First() < startIndex && stagesIndex.Last() > startIndex)
            {
                StartCoroutine(IPunchScaleTile(Enumerable.Range(stagesIndex.First(), startIndex - stagesIndex.First()).Reverse().ToArray()));
                StartCoroutine(IPunchScaleTile(Enumerable.Range(startIndex + 1, stagesIndex.Last() - startIndex).ToArray()));
            }
            else if (stagesIndex.Last() > startIndex)
            {
                StartCoroutine(IPunchScaleTile(stagesIndex.ToArray()));
            }
            else if (stagesIndex.Last() < startIndex)
            {
                StartCoroutine(IPunchScaleTile(stagesIndex.Reverse().ToArray()));
            }
        }

        /// <summary>
        /// Tiles already tweening are skipped without the 0.1-second wait, so only punched tiles
        /// space out the sequence.
        /// </summary>
        private IEnumerator IPunchScaleTile(params int[] stagesIndex)
        {
            for (int i = 0; i < stagesIndex.Length; i++)
            {
                if (!DOTween.IsTweening(Buttons[stagesIndex[i]].transform))
                {
                    Buttons[stagesIndex[i]].transform.DOPunchScale(Vector3.one * 0.15f,
                        0.3f, 10, 1f);
                    Buttons[stagesIndex[i]].DoPunchBorderColor(Color.green, 0.5f,
                        1f);
                    yield return new WaitForSeconds(0.1f);
                }
            }
        }

        public void DoPunchScaleOnHandles(List<int> transitionIndices)
        {
            _transitionController.DoPunchScaleOnHandles(transitionIndices);
        }


        /// <summary>
        /// Also sets the edit-mode flag, which SetEditMode relies on through this call.
        /// </summary>
        public void ShowHideBackgroundButton(bool value)
        {
            _backgroundButton.gameObject.SetActive(value);
            _isRemovingTile = value;
        }

        public void HideAllRemoveButtons()
        {
            _buttons.ForEach(x => x.RemoveState(TileState.Remove));
        }

        /// <summary>
        /// Destroys all tiles, handles and brackets. With addBlankStage true it also repopulates
        /// from the stage data and selects the first stage, so the default is a full rebuild.
        /// </summary>
        public void ResetRibbon(bool addBlankStage = true)
        {
            _transitionController.DestroyAllHandles();
            if (_animationGroupOverlay != null)
            {
                _animationGroupOverlay.Clear();
            }

            if (_buttons.Count > 0)
            {
                foreach (StepTileController button in _buttons)
                {
                    Destroy(button.gameObject);
                }

                _buttons.Clear();
            }

            if (addBlankStage)
            {
                PopulateRibbon();
                JigSingleton<StageManager>.Instance.SetCurrentStageToFirst();
            }
        }

        /// <summary>
        /// Visits each stage in turn. For each it waits a frame, switches to the stage, then waits
        /// until element tweens finish before screenshotting the tile, so each thumbnail shows the
        /// settled stage. Tile i is taken to match stage i. At the end it scrolls to the start,
        /// returns to the first stage, stops the load indicator, restores the tween speed and fires
        /// the thumbnails-loaded event.
        /// </summary>
        private IEnumerator SetThumbnailForAllStages()
        {
            for (int i = 0; i < JigSingleton<StageManager>.Instance.StageCount; i++)
            {
                yield return new WaitForEndOfFrame();
                JigSingleton<StageManager>.Instance.SetCurrentStage(JigSingleton<StageManager>.Instance.Stages[i], triggerEvent: true);
                yield return new WaitUntil(
                    JigSingleton<GameManager>.Instance.ElementsAreDoneTweening);
                JigSingleton<GameManager>.Instance.ApplyScreenshot(_buttons[i].gameObject);
            }

            Content.ScrollToStart();
            if (JigSingleton<StageManager>.Instance.StageCount > 1)
            {
                JigSingleton<StageManager>.Instance.SetCurrentStageToFirst();
            }

            LoadingIndicatorCanvasController.StopLoadingIndicator("LoadJigIndicator");
            JigSingleton<GameManager>.Instance.TweenSpeed = GlobalSettings.TweenSlow;
            EventManager.TriggerEvent("WorkshopThumbnailsLoaded");
        }

        /// <summary>
        /// Indices beyond the tile list are ignored.
        /// </summary>
        public void UpdateThumbnail(int buttonIndex)
        {
            if (buttonIndex < _buttons.Count)
            {
                JigSingleton<GameManager>.Instance.ApplyScreenshot(_buttons[buttonIndex].gameObject);
            }
        }

        /// <summary>
        /// The callback is handed to ApplyScreenshot, so GoToStage changes stage only after the
        /// current tile has been captured.
        /// </summary>
        private void UpdateCurrentThumbnail(Action callback = null)
        {
            JigSingleton<GameManager>.Instance.ApplyScreenshot(
                _buttons[JigSingleton<StageManager>.Instance.CurrentStageIndex].gameObject, callback);
        }

        /// <summary>
        /// Takes one thumbnail per frame, each at the end of the frame after rendering.
        /// </summary>
        private IEnumerator UpdateThumbnails(List<GameObject> buttons)
        {
            foreach (GameObject button in buttons)
            {
                yield return new WaitForEndOfFrame();
                JigSingleton<GameManager>.Instance.ApplyScreenshot(button);
            }
        }

        /// <summary>
        /// Instantiates a tile under Content and hooks its drag events. Entering drag switches to
        /// normal spacing, records the from index, resets the previous preview and finishes punch
        /// tweens; leaving drag restores spacing. Appended tiles go last. Inserted tiles go right
        /// after the current stage, both in the hierarchy and in _buttons.
        /// </summary>
        private StepTileController AddButton(bool append = true)
        {
            StepTileController newStepTile = Instantiate(_stepTile, Content.transform);
            newStepTile.OnEnteredDragMode += () =>
            {
                LayoutGroup.spacing = _nonEditModeSpacing;
                _dragTileFromIndex = _buttons.IndexOf(newStepTile);
                ResetDragPreviewState();
                _buttons.ForEach(t => t?.CompletePunch());
            };
            newStepTile.OnExitedDragMode += () =>
            {
                ApplySpacing();
            };

            if (append)
            {
                const int firstTileSiblingIndex = 3;
                // The count already includes the new tile, because it was instantiated under
                // Content. Example: two existing tiles give a count of 3, so the new tile goes to
                // sibling 3 + 3 - 1 = 5, the third tile slot.
                int currentStages = Content.GetComponentsInChildren<StepTileController>(true).Length;
                if (currentStages >= 1)
                {
                    newStepTile.transform.SetSiblingIndex(firstTileSiblingIndex + currentStages - 1);
                }
            }
            else
            {
                const int firstTileSiblingIndex = 3;
                // Example: with current stage 1, the new tile goes to sibling 5 and list index 2.
                newStepTile.transform.SetSiblingIndex(firstTileSiblingIndex +
                    JigSingleton<StageManager>.Instance.CurrentStageIndex + 1);
            }

            StepTileController button = newStepTile;
            button.SetBorderColor();
            if (append)
            {
                _buttons.Add(button);
            }
            else
            {
                _buttons.Insert(JigSingleton<StageManager>.Instance.CurrentStageIndex + 1, button);
            }

            newStepTile.SetDisplayNumberAndPreviewState(_buttons.IndexOf(button) + 1);

            LayoutRebuilder.ForceRebuildLayoutImmediate(ScrollRectTransform);
            UpdateEditButtonVisibility();
            return newStepTile;
        }

        /// <summary>
        /// Tweens the scroll over 0.3 seconds so the item sits in the centre. When the content fits
        /// inside the viewport there is nothing to scroll.
        /// </summary>
        public void CenterOnItem(RectTransform itemTransform)
        {
            if (!itemTransform)
            {
                return;
            }

            if (ScrollRect.content.rect.width <= ScrollRectTransform.rect.width)
            {
                return;
            }

            float targetPosition = JigUtilities.GetHorizontalNormalizedPositionToCentre(
                ScrollRect, itemTransform, ScrollRectTransform);
            ScrollRect.DOHorizontalNormalizedPos(targetPosition, 0.3f);
        }

        /// <summary>
        /// Scrolls fully to the left end or the right end.
        /// </summary>
        public void EdgeAlignment(bool _left = true)
        {
            const float SCROLL_DURATION = 0.3f;
            ScrollRect.DOHorizontalNormalizedPos(_left ? 0 : 1, SCROLL_DURATION);
        }

        /// <summary>
        /// Renumbers tiles from 1 in list order.
        /// </summary>
        private void UpdateStageNumbers()
        {
            foreach (StepTileController tile in _buttons)
            {
                tile.SetDisplayNumberAndPreviewState(_buttons.IndexOf(tile) + 1);
            }
        }

        public void UnselectAllButtons()
        {
            foreach (StepTileController tile in _buttons)
            {
                tile.Deselect();
            }
        }

        /// <summary>
        /// The nudge shows only while the add button has never been clicked, at least one model
        /// exists, and fewer than two stages exist.
        /// </summary>
        public void UpdateCreateNudgeVisibility()
        {
            _addStepButtonController.SetNudgeVisibility(!_addStepButtonClicked &&
                JigSingleton<DataManager>.Instance.JigData.JigModelData.Models.Count > 0 &&
                JigSingleton<DataManager>.Instance.JigData.JigStageData.Stages.Count < 2);
        }

        /// <summary>
        /// Shown once there are at least two tiles.
        /// </summary>
        private void UpdateEditButtonVisibility()
        {
            const int minStepsForEditButton = 2;
            _editButton.gameObject.SetActive(_buttons.Count > minStepsForEditButton - 1);
        }

        /// <summary>
        /// The wider edit spacing applies only in edit mode with overlays shown.
        /// </summary>
        private void ApplySpacing()
        {
            LayoutGroup.spacing = IsRemovingTile && ShowRibbonOverlays ? EditModeSpacing : _nonEditModeSpacing;
        }

        public void SetEditMode(bool editMode, StepTileController pointerFocusTile = null)
        {
            // Sync the toggle UI without firing its value-changed event, so we don't double-fire
            // our own handler below when this is called programmatically.
            _editButton.SetIsOnWithoutNotify(editMode);

            bool ribbonOverlays = ShowRibbonOverlays;

            // Anchor the active tile (viewport-left offset) before editMode toggles so its
            // siblings/bracket UI layout shift can be cancelled by a snap afterwards.
            bool transitionMode = ribbonOverlays && editMode != _isRemovingTile && isActiveAndEnabled;
            RectTransform anchorTile = null;
            float anchorOffsetFromLeft = 0f;

            // A direct tile press already aims the reveal at that tile's pivot. The scroll recenter in
            // ScrollTileUnderPointer handles the snap for entry; pre-snapping to the previously
            // highlighted tile here would fight that recenter and flash the wrong tile under the cursor.
            if (transitionMode && pointerFocusTile == null)
            {
                TryCaptureActiveTileAnchor(out anchorTile, out anchorOffsetFromLeft);
            }

            // This call sets _isRemovingTile, which ApplySpacing and UpdateScrollViewHeight read
            // below, so it must come before them.
            ShowHideBackgroundButton(editMode);
            if (editMode == true)
            {
                Buttons.ForEach(x => x.AddState(TileState.Remove));
                if (ribbonOverlays)
                {
                    _transitionController.ShowAllHandles();
                }

                // Group brackets follow the tiles during their remove-state punch instead of
                // jumping afterwards.
                KeepAnimationGroupBracketsSyncedDuringPunch();
            }
            //close edit mode, destroy remove buttons
            else
            {
                HideAllRemoveButtons();
                _transitionController.ClearSelection();
                _transitionController.HideAllHandles();
                _animGroupSelection?.Clear();
                _stepSelection?.Clear();

                if (JigSingleton<StageManager>.Instance != null &&
                    JigSingleton<StageManager>.Instance.PreviewPlayer != null)
                {
                    JigSingleton<StageManager>.Instance.PreviewPlayer.StopPreview();
                }

                CloseTimelineOptionsPopover();
            }

            ApplySpacing();

            if (_animationGroupOverlay != null)
            {
                _animationGroupOverlay.SetEditMode(editMode);
            }

            if (_timelineOptionsToggle != null)
            {
                _timelineOptionsToggle.gameObject.SetActive(editMode && ribbonOverlays);
            }

            if (_setAutoplayButton != null)
            {
                _setAutoplayButton.gameObject.SetActive(editMode && ribbonOverlays);
            }

            if (_selectAllTransitionsButton != null)
            {
                _selectAllTransitionsButton.gameObject.SetActive(editMode && ribbonOverlays);
            }

            UpdateScrollViewHeight();

            // Snap last, after layout has updated.
            if (transitionMode)
            {
                if (pointerFocusTile != null)
                {
                    ScrollTileUnderPointer(pointerFocusTile, pointerFocusTile.PressScreenPosition,
                        pointerFocusTile.PressEventCamera, pointerFocusTile.PressPointerOffsetFromCentre);
                }
                else if (anchorTile != null)
                {
                    RebuildAndSnapTilePivot(anchorTile, anchorOffsetFromLeft);
                }
            }
        }

        /// <summary>
        /// Applies pending layout and stops inertial scrolling, so leftover velocity cannot
        /// override a snap that follows.
        /// </summary>
        private void RebuildAndHaltScroll()
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(ScrollRect.content);
            ScrollRect.velocity = Vector2.zero;
        }

        /// <summary>
        /// Returns the tile for StageManager's current stage, or null when there is no stage
        /// manager or the index is outside the list.
        /// </summary>
        private StepTileController GetActiveTile()
        {
            int activeIndex = JigSingleton<StageManager>.Instance != null
                ? JigSingleton<StageManager>.Instance.CurrentStageIndex
                : -1;
            return activeIndex >= 0 && activeIndex < _buttons.Count ? _buttons[activeIndex] : null;
        }

        /// <summary>
        /// Places the active tile's pivot at the centre of the viewport.
        /// </summary>
        private void RecenterOnActiveTile()
        {
            StepTileController active = GetActiveTile();
            if (active == null)
            {
                return;
            }

            RebuildAndSnapTilePivot(active.Rect, ScrollRectTransform.rect.width * 0.5f);
        }

        // Returns the tile's pivot X in viewport-left local space (range 0..viewportWidth).
        private float GetTilePivotOffsetFromViewportLeft(RectTransform tile)
        {
            Vector3 localInScroll = ScrollRectTransform.InverseTransformPoint(tile.position);
            return localInScroll.x - ScrollRectTransform.rect.xMin;
        }

        /// <summary>
        /// True when any part of a tile of this width, centred on the offset, overlaps the
        /// viewport. Example: viewport 800, tile width 100 and offset -40 give -40 + 50 = 10 &gt;
        /// 0, so the tile is visible.
        /// </summary>
        private bool IsTilePivotOffsetVisible(RectTransform tile, float offsetFromLeft)
        {
            float halfWidth = tile.rect.width * 0.5f;
            return offsetFromLeft + halfWidth > 0f
                   && offsetFromLeft - halfWidth < ScrollRectTransform.rect.width;
        }

        /// <summary>
        /// Captures the active tile and its pivot offset only when the tile is at least partly
        /// visible; an off-screen tile gives no anchor.
        /// </summary>
        private bool TryCaptureActiveTileAnchor(out RectTransform tile, out float offsetFromLeft)
        {
            tile = null;
            offsetFromLeft = 0f;
            StepTileController active = GetActiveTile();
            if (active == null)
            {
                return false;
            }

            RectTransform rect = active.Rect;
            float localPos = GetTilePivotOffsetFromViewportLeft(rect);
            if (!IsTilePivotOffsetVisible(rect, localPos))
            {
                return false;
            }

            tile = rect;
            offsetFromLeft = localPos;
            return true;
        }

        private void RebuildAndSnapTilePivot(RectTransform tile, float offsetFromLeft)
        {
            RebuildAndHaltScroll();

            // Content smaller than viewport → ScrollRect.content.rect.width equals viewport
            // width and GetHorizontalNormalizedPositionToPlaceAt's divide-by-zero would produce
            // NaN; bail out and let the layout settle naturally instead.
            if (ScrollRect.content.rect.width <= ScrollRectTransform.rect.width)
            {
                return;
            }

            SnapTilePivotToViewportOffset(tile, offsetFromLeft);
        }

        /// <summary>
        /// Kills any running scroll tween first, so it cannot overwrite the snapped position.
        /// </summary>
        private void SnapTilePivotToViewportOffset(RectTransform tile, float offsetFromLeft)
        {
            DOTween.Kill(ScrollRect);
            ScrollRect.horizontalNormalizedPosition =
                JigUtilities.GetHorizontalNormalizedPositionToPlaceAt(
                    ScrollRect, tile, ScrollRectTransform, offsetFromLeft);
        }

        /// <summary>
        /// Scrolls so the tile stays under the pointer after layout changes. The pointer's offset
        /// from the tile centre is subtracted, so the point that was pressed remains under the
        /// pointer. If the screen point cannot be mapped into the viewport, the active tile is
        /// recentred instead.
        /// </summary>
        public void ScrollTileUnderPointer(StepTileController tile, Vector2 pointerScreenPos,
            Camera pointerCamera, float pointerOffsetFromTileCentre = 0f)
        {
            if (tile == null)
            {
                return;
            }

            RebuildAndHaltScroll();

            // Content that fits in the viewport cannot scroll.
            if (ScrollRect.content.rect.width <= ScrollRectTransform.rect.width)
            {
                return;
            }

            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    ScrollRectTransform, pointerScreenPos, pointerCamera, out Vector2 localPoint))
            {
                RecenterOnActiveTile();
                return;
            }

            // Example: a pointer 300 units right of the viewport's left edge, pressed 20 units
            // right of the tile centre, places the tile pivot at 280.
            float pointerOffsetFromLeft = localPoint.x - ScrollRectTransform.rect.xMin
                                          - pointerOffsetFromTileCentre;
            SnapTilePivotToViewportOffset(tile.Rect, pointerOffsetFromLeft);
        }

        /// <summary>
        /// Labels are refreshed only on opening, so they reflect the selection at that moment.
        /// </summary>
        public void OnTimelineOptionsToggleChanged(bool value)
        {
            if (value)
            {
                RefreshTimelineOptionsLabels();
            }

            if (_timelineOptionsPopover != null)
            {
                _timelineOptionsPopover.SetVisible(value);
            }
        }

        /// <summary>
        /// With a group selected, the labels name the group-scoped actions instead of the
        /// whole-timeline ones.
        /// </summary>
        private void RefreshTimelineOptionsLabels()
        {
            bool hasGroupSelection = _animGroupSelection != null && _animGroupSelection.HasSelection;

            if (_selectStepsLabel != null)
            {
                _selectStepsLabel.text = hasGroupSelection ? _selectAnimationStepsText : _selectAllStepsText;
            }

            if (_selectTransitionsLabel != null)
            {
                _selectTransitionsLabel.text = hasGroupSelection
                    ? _selectAnimationTransitionsText
                    : _selectAllTransitionsText;
            }
        }

        /// <summary>
        /// Selects the selected group's step range, inclusive, or every step when no group is
        /// selected. Transition selection is cleared first, so only steps end up selected.
        /// </summary>
        public void OnSelectAllStepsClicked()
        {
            CloseTimelineOptionsPopover();

            AnimationGroup selectedGroup = _animGroupSelection?.SelectedGroup;
            _transitionController.ClearSelection();

            if (selectedGroup != null)
            {
                _stepSelection.SelectRange(selectedGroup.StartStepIndex, selectedGroup.EndStepIndex);
            }
            else
            {
                _stepSelection.SelectAll(_buttons.Count);
            }
        }

        public void OnSelectAllTransitionsClicked()
        {
            AnimationGroup selectedGroup = _animGroupSelection?.SelectedGroup;
            if (selectedGroup != null)
            {
                _transitionController.SelectAnimationGroupTransitions(selectedGroup.StartStepIndex,
                    selectedGroup.EndStepIndex);
            }
            else
            {
                _transitionController.SelectAllTransitions();
            }

            CloseTimelineOptionsPopover();
        }

        /// <summary>
        /// Reverses the stage list in place, has transitions and groups mirror their indices to
        /// match, and rebuilds the ribbon. History is cleared because its indices would no longer
        /// match. With fewer than two stages, only the popover closes.
        /// </summary>
        public void OnReverseTimelineClicked()
        {
            if (JigSingleton<StageManager>.Instance.Stages.Count < 2)
            {
                CloseTimelineOptionsPopover();
                return;
            }

            JigSingleton<HistoryManager>.Instance.ClearHistory();

            JigSingleton<StageManager>.Instance.Stages.Reverse();
            _transitionController.ReconcileStepReversal();
            _animGroupController.OnTimelineReversed(JigSingleton<StageManager>.Instance.StageCount);
            JigSingleton<StageManager>.Instance.SetCurrentStageToFirst();

            PopulateRibbon();
            CloseTimelineOptionsPopover();
        }

        /// <summary>
        /// Closes without firing the toggle's change event.
        /// </summary>
        private void CloseTimelineOptionsPopover()
        {
            if (_timelineOptionsToggle != null)
            {
                _timelineOptionsToggle.SetIsOnWithoutNotify(false);
            }

            if (_timelineOptionsPopover != null)
            {
                _timelineOptionsPopover.SetVisible(false);
            }
        }

        public void OnSetAutoplayButtonClicked()
        {
            JigSingleton<UIController>.Instance.MainCanvasController.AutoPlayPopupController.Show();
        }

        /// <summary>
        /// Updates viewpoint icons for as many tiles as have a matching stage, and logs an error
        /// when the two counts differ.
        /// </summary>
        private void SetCustomViewpointIcons(List<StageData> stages)
        {
            if (_buttons.IsNullOrEmpty())
            {
                return;
            }

            int count = Mathf.Min(stages.Count, _buttons.Count);
            for (var i = 0; i < count; i++)
            {
                _buttons[i].SetCustomViewpointState(stages[i].IsViewpointActive());
            }

            if (stages.Count != _buttons.Count)
            {
                Debug.LogError(
                    $"Stage/button count mismatch: {stages.Count} stages but {_buttons.Count} buttons. " +
                    $"Updated {count} icons.");
            }
        }

        public void HideTransitionHandles()
        {
            _transitionController.HideAllHandles();
        }

        public void NotifyTransitionDataChanged()
        {
            _transitionLifecycle?.NotifyDataChanged();
        }

        /// <summary>
        /// Pending deferred redraw. Re-enabling stops it and starts a new one rather than stacking
        /// them.
        /// </summary>
        private Coroutine _redrawGroupsCoroutine;

        /// <summary>
        /// Waits one frame before redrawing; the redraw is skipped when there are no tiles by then.
        /// </summary>
        private IEnumerator IRedrawAnimationGroupsNextFrame()
        {
            yield return null;
            _redrawGroupsCoroutine = null;
            if (_buttons != null && _buttons.Count > 0)
            {
                RedrawAnimationGroups();
            }
        }

        /// <summary>
        /// Redraws the brackets from a copy of the live groups, or with null groups when overlays
        /// are hidden. It then resizes the scroll view and notifies lifecycle listeners.
        /// </summary>
        private void RedrawAnimationGroups()
        {
            if (_animationGroupOverlay == null)
            {
                return;
            }

            List<AnimationGroup> groups = ShowRibbonOverlays
                ? GetAnimationGroups()?.ToList()
                : null;
            _animationGroupOverlay.Redraw(groups, _buttons);
            UpdateScrollViewHeight();
            _animGroupLifecycle?.NotifyRedrawn();
        }

        /// <summary>
        /// Uses the expanded height only while in edit mode with brackets rendered. The size is
        /// written only when it actually differs.
        /// </summary>
        private void UpdateScrollViewHeight()
        {
            if (_scrollViewRectTransform == null)
            {
                return;
            }

            float targetHeight = _animationGroupOverlay != null && _animationGroupOverlay.HasRenderedGroups
                                 && _isRemovingTile
                ? _scrollViewExpandedHeight
                : _scrollViewDefaultHeight;
            Vector2 size = _scrollViewRectTransform.sizeDelta;
            if (!Mathf.Approximately(size.y, targetHeight))
            {
                _scrollViewRectTransform.sizeDelta = new Vector2(size.x, targetHeight);
            }
        }

        /// <summary>
        /// Returns the live group list from the stage data, or null when any link in the data chain
        /// is missing.
        /// </summary>
        private static List<AnimationGroup> GetAnimationGroups()
        {
            if (JigSingleton<DataManager>.Instance == null)
            {
                return null;
            }

            return JigSingleton<DataManager>.Instance.JigData?.JigStageData?.AnimationGroups;
        }

        public void SelectTransition(int index)
        {
            _transitionController.SelectTransition(index);
        }

        public void DestroyTransitionHandles()
        {
            _transitionController.DestroyAllHandles();
        }

        /// <summary>
        /// Opens the properties panel and asks it to add a group. When no panel is available, it
        /// logs a warning and does nothing.
        /// </summary>
        public void CreateAnimationGroupForSelection()
        {
            IAdvancedToolsPanel propertiesPanel = JigSingleton<UIController>.Instance != null
                ? JigSingleton<UIController>.Instance.MainCanvasController.WorkspaceController.PropertiesPanel
                : null;
            if (propertiesPanel == null)
            {
                Debug.LogWarning("[StageRibbonPanelController] CreateAnimationGroupForSelection: PropertiesPanel is null.");
                return;
            }

            propertiesPanel.Show();
            propertiesPanel.AddAnimationGroup();
        }

        public void RefreshAnimationGroupPositions(bool rebuildLayout = true)
        {
            if (_animationGroupOverlay != null)
            {
                _animationGroupOverlay.RefreshPositions(rebuildLayout);
            }
        }

        /// <summary>
        /// Object used only as a tween id, so this sync tween can be killed without touching other
        /// tweens.
        /// </summary>
        private readonly object _punchBracketSyncId = new object();

        /// <summary>
        /// Runs a virtual tween for the first tile's remove-punch duration and refreshes bracket
        /// positions on every update without rebuilding layout. Any earlier sync tween is killed
        /// first, so only one runs at a time.
        /// </summary>
        private void KeepAnimationGroupBracketsSyncedDuringPunch()
        {
            if (_animationGroupOverlay == null || !_animationGroupOverlay.HasRenderedGroups)
            {
                return;
            }

            if (_buttons == null || _buttons.Count == 0)
            {
                return;
            }

            float duration = _buttons[0].RemovePunchDuration;
            if (duration <= 0f)
            {
                return;
            }

            DOTween.Kill(_punchBracketSyncId);
            // The 0-to-1 tween is only a per-frame tick; its value is ignored.
            DOVirtual.Float(0f, 1f, duration, _ => RefreshAnimationGroupPositions(rebuildLayout: false))
                .SetId(_punchBracketSyncId);
        }

        /// <summary>
        /// Re-reads the group data into the overlay.
        /// </summary>
        private void RefreshAnimationGroupVisuals()
        {
            if (_animationGroupOverlay != null)
            {
                _animationGroupOverlay.RefreshGroupData();
            }
        }

        public void SetRaycastOnEditButton(bool isRaycastOn)
        {
            _editButtonCanvasGroup.blocksRaycasts = isRaycastOn;
        }

        /// <summary>
        /// Subscribes to the app events for as long as the ribbon is enabled, and OnDisable removes
        /// the same ones. If tiles already exist, the group brackets are redrawn next frame and the
        /// current stage's tile is selected again.
        /// </summary>
        private void OnEnable()
        {
            EventManager.StartListening(Events.NewJigCreated, OnJigCreated);
            EventManager.StartListening(Events.JigLoaded, OnJigLoaded);
            EventManager.StartListening(Events.ModelLoaded, OnModelLoaded);
            EventManager.StartListening(Events.StageChanged, OnStageChanged);
            EventManager.StartListening(Events.EnteringWorkspace, OnEnteringWorkspace);
            EventManager.StartListening(Events.ExitingWorkSpace, OnExitingWorkSpace);
            EventManager.StartListening(Events.ViewpointCreated, OnViewpointCreated);
            EventManager.StartListening(Events.ViewpointDeleted, OnViewpointDeleted);
            EventManager.StartListening(Events.ElementSelected, OnElementSelected);
            EventManager.StartListening("Undo", OnUndoRedo);
            EventManager.StartListening("Redo", OnUndoRedo);

            if (_buttons != null && _buttons.Count > 0)
            {
                if (_redrawGroupsCoroutine != null)
                {
                    StopCoroutine(_redrawGroupsCoroutine);
                }

                _redrawGroupsCoroutine = StartCoroutine(IRedrawAnimationGroupsNextFrame());
            }

            if (JigSingleton<StageManager>.Instance != null && _buttons != null && _buttons.Count > 0)
            {
                SelectStage(JigSingleton<StageManager>.Instance.CurrentStageIndex);
            }
        }

        /// <summary>
        /// Leaving the ribbon always exits edit mode and stops the bracket sync tween.
        /// </summary>
        protected override void OnDisable()
        {
            base.OnDisable();
            EventManager.StopListening(Events.NewJigCreated, OnJigCreated);
            EventManager.StopListening(Events.JigLoaded, OnJigLoaded);
            EventManager.StopListening(Events.ModelLoaded, OnModelLoaded);
            EventManager.StopListening(Events.StageChanged, OnStageChanged);
            EventManager.StopListening(Events.EnteringWorkspace, OnEnteringWorkspace);
            EventManager.StopListening(Events.ExitingWorkSpace, OnExitingWorkSpace);
            EventManager.StopListening(Events.ViewpointCreated, OnViewpointCreated);
            EventManager.StopListening(Events.ViewpointDeleted, OnViewpointDeleted);
            EventManager.StopListening(Events.ElementSelected, OnElementSelected);
            EventManager.StopListening("Undo", OnUndoRedo);
            EventManager.StopListening("Redo", OnUndoRedo);

            DOTween.Kill(_punchBracketSyncId);

            SetEditMode(false);
        }

        private void OnViewpointCreated(object arg0, object arg1)
        {
            SetCustomViewpointIcons(JigSingleton<StageManager>.Instance.Stages);
        }

        private void OnViewpointDeleted(object arg0, object arg1)
        {
            SetCustomViewpointIcons(JigSingleton<StageManager>.Instance.Stages);
        }

        private void OnExitingWorkSpace(object arg0, object arg1)
        {
            _addStepButtonController.SetNudgeVisibility(false);
        }

        private void OnEnteringWorkspace(object arg0, object arg1)
        {
            SetEditMode(false);
        }

        public void OnJigCreated(object target, object data)
        {
            PopulateRibbon();
        }

        public void OnJigLoaded(object target, object data)
        {
            if (JigSingleton<GameManager>.Instance.ViewOnly)
            {
                return;
            }

            UpdateCreateNudgeVisibility();
            PopulateRibbon();
        }

        /// <summary>
        /// Shows the nudge under the same conditions as UpdateCreateNudgeVisibility, plus a loaded
        /// project, and never hides it here. It then refreshes the current tile's thumbnail.
        /// </summary>
        public void OnModelLoaded(object target, object data)
        {
            if (JigSingleton<GameManager>.Instance.ViewOnly)
            {
                return;
            }

            if (!_addStepButtonClicked &&
                JigSingleton<DataManager>.Instance.JigData.JigModelData.Models.Count > 0 &&
                JigSingleton<DataManager>.Instance.JigData.JigStageData.Stages.Count < 2 &&
                JigSingleton<GameManager>.Instance.IsJigLoaded)
            {
                _addStepButtonController.SetNudgeVisibility(true);
            }
            UpdateThumbnail(JigSingleton<StageManager>.Instance.CurrentStageIndex);
        }

        public void OnElementSelected(object arg0, object arg1)
        {
            SetEditMode(false);
        }

        /// <summary>
        /// After undo or redo, step selection is cleared, and icons, transitions and group brackets
        /// are refreshed from the restored data.
        /// </summary>
        private void OnUndoRedo(object a, object b)
        {
            _stepSelection?.Clear();
            SetCustomViewpointIcons(JigSingleton<StageManager>.Instance.Stages);
            NotifyTransitionDataChanged();
            RedrawAnimationGroups();
        }

        #region STEP_SELECTION

        /// <summary>
        /// Deselects the previous current tile before selecting the new one. Null tiles are
        /// ignored.
        /// </summary>
        public void SelectButton(StepTileController button)
        {
            if (!button)
            {
                return;
            }

            if (CurrentStep != null)
            {
                CurrentStep.Deselect();
            }

            CurrentStep = button;
            SelectButtonContextual(button);
        }

        /// <summary>
        /// With a group selected, the tile uses the group step highlight instead of the normal
        /// selection.
        /// </summary>
        private void SelectButtonContextual(StepTileController button)
        {
            if (_animGroupSelection?.HasSelection ?? false)
            {
                button.SelectAsAnimationGroupStepHighlight();
            }
            else
            {
                button.Select();
            }
        }

        /// <summary>
        /// Out-of-range indices are ignored.
        /// </summary>
        public void SelectStage(int index)
        {
            if (index >= Buttons.Count || index < 0)
            {
                return;
            }

            SelectButton(Buttons[index]);
        }

        /// <summary>
        /// Switches to the step first, so the duplicate copies that step and is inserted right
        /// after it.
        /// </summary>
        public void DuplicateStageAtIndex(int stepIndex)
        {
            if (stepIndex != JigSingleton<StageManager>.Instance.CurrentStageIndex)
            {
                JigSingleton<StageManager>.Instance.SetCurrentStage(stepIndex, triggerEvent: true);
            }

            OnClickAddStageButton(false);
        }

        #endregion

        #region BUTTON_ACTIONS

        /// <summary>
        /// Adds a copy of the current stage, either appended at the end or inserted after the
        /// current stage. The tile is created before the stage data changes, because AddButton
        /// places an inserted tile using CurrentStageIndex + 1 as it stands now. Tweens are
        /// finished before cloning, so the copy holds settled values. Instructions are not copied.
        /// </summary>
        public void OnClickAddStageButton(bool append = true)
        {
            // The first click outside the tutorial is recorded permanently, so the nudge stays
            // hidden.
            if (!_addStepButtonClicked && !JigSingleton<UIController>.Instance.TutoController.IsTutorial)
            {
                _addStepButtonClicked = true;
                PlayerPrefs.SetInt("AddStepButtonClicked", 1);
            }

            JigAnalytics.LogStepAdded(_addStepButtonController.NudgeIsPlaying);
            _addStepButtonController.SetNudgeVisibility(false);
            JigSingleton<HistoryManager>.Instance.ClearHistory();
            UnselectAllButtons();
            _transitionController.DestroyAllHandles();
            StepTileController button = AddButton(append);
            // Queues thumbnails for the current tile and the new one; the coroutine waits for the
            // end of a frame before each.
            StartCoroutine(UpdateThumbnails(new List<GameObject>
            {
                _buttons[JigSingleton<StageManager>.Instance.CurrentStageIndex].gameObject,
                button.gameObject
            }));

            JigSingleton<StageManager>.Instance.SaveCurrentStage();

            if (!JigSingleton<GameManager>.Instance.ElementsAreDoneTweening())
            {
                JigSingleton<GameManager>.Instance.CompleteAllTweens();
            }

            StageData currentStageData = JigSingleton<StageManager>.Instance.CurrentStage.Clone();
            currentStageData.StageInstructions = string.Empty;

            if (append)
            {
                JigSingleton<StageManager>.Instance.AddStage(currentStageData);
                JigSingleton<StageManager>.Instance.SetCurrentStageToLast();
            }
            else
            {
                // Transitions and groups shift their indices before the stage is inserted. The new
                // stage then becomes current without firing the stage event.
                _transitionController.ReconcileStepInsertion(
                    JigSingleton<StageManager>.Instance.CurrentStageIndex + 1);
                _animGroupController.OnStepWillBeInserted(
                    JigSingleton<StageManager>.Instance.CurrentStageIndex + 1);
                JigSingleton<StageManager>.Instance.InsertStage(
                    JigSingleton<StageManager>.Instance.CurrentStageIndex + 1, currentStageData);
                JigSingleton<StageManager>.Instance.SetCurrentStage(JigSingleton<StageManager>.Instance.CurrentStageIndex + 1, triggerEvent: false);
                UpdateStageNumbers();
            }

            // The new tile's viewpoint icon follows its stage.
            int bi = _buttons.IndexOf(button);
            if (bi >= 0 && bi < JigSingleton<StageManager>.Instance.Stages.Count)
            {
                button.SetCustomViewpointState(JigSingleton<StageManager>.Instance.Stages[bi].IsViewpointActive());
            }

            if (ShowRibbonOverlays)
            {
                _transitionController.RedrawAllHandles();
            }

            RedrawAnimationGroups();
        }

        public void OnEditButtonSelected()
        {
            SetEditMode(true);
            QuanoRen.Analytics.JigAnalytics.LogEditStepsButtonClicked();
        }

        public void OnEditButtonDeselected()
        {
            SetEditMode(false);
        }

        /// <summary>
        /// Turning edit mode on also removes any pivot modifier and deselects scene elements.
        /// </summary>
        public void OnEditToggleValueChanged(bool value)
        {
            if (value)
            {
                OnEditButtonSelected();

                if (JigSingleton<ElementManager>.Instance.TryGetPivotModifier(out PivotModifier pivotModifier))
                {
                    pivotModifier.Destroy(reselectElements: false);
                }

                JigSingleton<SelectionManager>.Instance.UnselectAll();
            }
            else
            {
                OnEditButtonDeselected();
            }
        }

        public void OnBackgroundButtonClicked()
        {
            SetEditMode(false);
        }

        public void OnClickInsertStageButton()
        {
            OnClickAddStageButton(false);
        }

        /// <summary>
        /// Ctrl toggles a tile in the step selection. Shift extends the selection from the focused
        /// step, and applies only when there is one. Ctrl is checked first, so Ctrl+Shift toggles.
        /// Both modifiers clear transition and group selection. A plain press clears step selection
        /// and acts as a click.
        /// </summary>
        public void OnStepTilePressed(StepTileController stepTile)
        {
            int index = _buttons.IndexOf(stepTile);

            if (InputsCore.Ctrl())
            {
                _transitionController.ClearSelection();
                _animGroupSelection?.Clear();
                _stepSelection.ToggleInSelection(index);
                RefreshStepTileVisuals();
                return;
            }

            if (InputsCore.Shift() && _stepSelection.FocusedIndex >= 0)
            {
                _transitionController.ClearSelection();
                _animGroupSelection?.Clear();
                _stepSelection.ExtendSelection(index);
                RefreshStepTileVisuals();
                return;
            }

            _stepSelection.Clear();
            OnStepTileClicked(stepTile);
        }

        /// <summary>
        /// Clicking the current step clears the pivot modifier, group selection and element
        /// selection, then reselects the tile. Clicking any other step navigates to it.
        /// </summary>
        private void OnStepTileClicked(StepTileController stepTile)
        {
            _transitionController.ClearSelection();
            int buttonIndex = _buttons.IndexOf(stepTile);
            if (buttonIndex == JigSingleton<StageManager>.Instance.CurrentStageIndex)
            {
                if (JigSingleton<ElementManager>.Instance.TryGetPivotModifier(out PivotModifier pivotModifier))
                {
                    pivotModifier.Destroy(reselectElements: false);
                }

                if (_animGroupSelection?.HasSelection ?? false)
                {
                    _animGroupSelection.Clear();
                }

                JigSingleton<SelectionManager>.Instance.UnselectAll();
                SelectButton(stepTile);
            }
            else
            {
                GoToStage(buttonIndex);
            }
        }

        /// <summary>
        /// Follows a stage change. It focuses the new step, then selects and centres its tile,
        /// skipping the centring while playback runs. Group selection is cleared unless the new
        /// stage is the group's first step or the preview player is navigating. Indices beyond the
        /// tile list stop after the focus and group handling.
        /// </summary>
        private void OnStageChanged(object target, object stageIndex)
        {
            _transitionController.ClearSelection();
            int targetIndex = (int)stageIndex;
            _stepSelection?.SetFocus(targetIndex);

            AnimationPreviewPlayer player = JigSingleton<StageManager>.Instance != null
                ? JigSingleton<StageManager>.Instance.PreviewPlayer
                : null;
            bool previewNavigating = player != null && player.IsPreviewNavigating;
            // While the preview player moves through a group's steps, the group stays selected.
            if ((_animGroupSelection?.HasSelection ?? false)
                && _animGroupSelection.SelectedGroup.StartStepIndex != targetIndex
                && !previewNavigating)
            {
                _animGroupSelection.Clear();
            }

            if (_buttons.Count <= targetIndex)
            {
                return;
            }

            StepTileController buttonToSelect = _buttons[targetIndex];
            SelectButton(buttonToSelect);
            if (JigSingleton<StageManager>.Instance != null &&
                JigSingleton<StageManager>.Instance.IsPlaybackActive)
            {
                return;
            }

            CenterOnItem(buttonToSelect.Rect);
        }

        /// <summary>
        /// The focused tile gets the normal or group-highlight selection, other multi-selected
        /// tiles get the multi-select look, and the rest are deselected. Focus wins over
        /// multi-selection.
        /// </summary>
        private void RefreshStepTileVisuals()
        {
            for (var i = 0; i < _buttons.Count; i++)
            {
                if (i == _stepSelection.FocusedIndex)
                {
                    SelectButtonContextual(_buttons[i]);
                }
                else if (_stepSelection.IsMultiSelecting &&
                         _stepSelection.MultiSelectedIndices.Contains(i))
                {
                    _buttons[i].MultiSelect();
                }
                else
                {
                    _buttons[i].Deselect();
                }
            }
        }

        /// <summary>
        /// A new step multi-selection clears transition, group and scene element selection.
        /// </summary>
        private void OnStepMultiSelectionChanged(List<int> indices)
        {
            _transitionController.ClearSelection();
            _animGroupSelection?.Clear();
            RefreshStepTileVisuals();
            if (JigSingleton<SelectionManager>.Instance != null)
            {
                JigSingleton<SelectionManager>.Instance.UnselectAll();
            }
        }

        private void OnStepMultiSelectionCleared()
        {
            RefreshStepTileVisuals();
        }

        private void ClearStepMultiSelection()
        {
            _stepSelection?.Clear();
        }

        private void OnTransitionSelectedClearStepMulti(int _)
        {
            ClearStepMultiSelection();
        }

        private void OnTransitionMultiSelectedClearStepMulti(List<int> _)
        {
            ClearStepMultiSelection();
        }

        private void OnTransitionClearedClearStepMulti()
        {
            ClearStepMultiSelection();
        }

        private void OnAnimGroupSelectedClearStepMulti(AnimationGroup _)
        {
            ClearStepMultiSelection();
        }

        /// <summary>
        /// Captures the current thumbnail, then wraps the index: past the end goes to 0, and below
        /// 0 goes to the last stage. Example with 5 stages: 5 becomes 0 and -1 becomes 4. The
        /// current stage is saved before switching, and the new stage's original state is pushed to
        /// history.
        /// </summary>
        public void GoToStage(int stageIndex)
        {
            UpdateCurrentThumbnail(() =>
            {
                if (stageIndex >= JigSingleton<StageManager>.Instance.StageCount)
                {
                    stageIndex = 0;
                }
                else if (stageIndex < 0)
                {
                    stageIndex = JigSingleton<StageManager>.Instance.StageCount - 1;
                }

                JigSingleton<StageManager>.Instance.SaveCurrentStage();
                JigSingleton<StageManager>.Instance.SetCurrentStage(stageIndex, triggerEvent: true);
                JigSingleton<HistoryManager>.Instance.PushOriginalStateToHistory(JigSingleton<StageManager>.Instance.CurrentStageIndex);
            });
        }

        /// <summary>
        /// Restores a history step. The thumbnail is taken first; after a frame the code switches
        /// stage without the event, loads the saved state without tweening, and fires the stage
        /// event itself once the state is loaded. Transition overrides and groups are restored from
        /// clones, so later edits do not alter the history step.
        /// </summary>
        public IEnumerator GoToHistoryStep(HistoryStep step)
        {
            UpdateThumbnail(JigSingleton<StageManager>.Instance.CurrentStageIndex);
            yield return new WaitForEndOfFrame();
            JigSingleton<StageManager>.Instance.SetCurrentStage(step.StageIndex, triggerEvent: false);
            JigSingleton<StageManager>.Instance.LoadStage(step.SavedState, tween: false, fromHistory: true);
            EventManager.TriggerEvent(Events.StageChanged, null, step.StageIndex);

            if (step.TransitionOverrides != null)
            {
                JigSingleton<DataManager>.Instance.JigData.JigStageData.TransitionOverrides =
                    HistoryStep.CloneTransitionOverrides(step.TransitionOverrides);
            }

            if (step.AnimationGroups != null)
            {
                JigSingleton<DataManager>.Instance.JigData.JigStageData.AnimationGroups =
                    HistoryStep.CloneAnimationGroups(step.AnimationGroups);
            }

            SetCustomViewpointIcons(JigSingleton<StageManager>.Instance.Stages);
            NotifyTransitionDataChanged();
            RedrawAnimationGroups();
        }

        /// <summary>
        /// Deletes every multi-selected step. When all steps are selected, step 0 is kept so that
        /// one remains. Tiles are collected before any deletion, because the indices of later tiles
        /// would shift as earlier ones are removed. The selection is cleared before deleting.
        /// </summary>
        public void DeleteSelectedStages()
        {
            var sortedIndices = new List<int>(_stepSelection.MultiSelectedIndices);
            sortedIndices.Sort();

            bool preserveAnchorTile = sortedIndices.Count >= _buttons.Count;
            var tilesToDelete = new List<StepTileController>();
            foreach (int idx in sortedIndices)
            {
                if (preserveAnchorTile && idx == 0)
                {
                    continue;
                }

                if (idx >= 0 && idx < _buttons.Count)
                {
                    tilesToDelete.Add(_buttons[idx]);
                }
            }

            _stepSelection.Clear();

            foreach (StepTileController tile in tilesToDelete)
            {
                tile.OnDeleteButtonClicked();
            }
        }

        /// <summary>
        /// Deletes one step and its tile; the last remaining tile is never deleted. Transitions and
        /// groups reconcile before the stage is removed. The current stage is moved off the deleted
        /// one: back one when the deleted step is the last and current one, forward one when it is
        /// the current one. Afterwards numbers, selection indices, handles and brackets are
        /// updated.
        /// </summary>
        public void DeleteStage(GameObject button)
        {
            JigAnalytics.LogStepDeleted();
            JigSingleton<HistoryManager>.Instance.ClearHistory();
            int buttonIndex = _buttons.IndexOf(button.GetComponent<StepTileController>());

            if (_buttons.Count == 1)
            {
                return;
            }

            // With fewer than three tiles only one will remain, so edit mode is turned off.
            if (_buttons.Count < 3)
            {
                SetEditMode(false);
            }

            _transitionController.ReconcileStepDeletion(buttonIndex);
            _animGroupController.OnStepWillBeDeleted(buttonIndex);

            if (buttonIndex == JigSingleton<StageManager>.Instance.StageCount - 1 &&
                JigSingleton<StageManager>.Instance.CurrentStageIndex == JigSingleton<StageManager>.Instance.StageCount - 1)
            {
                JigSingleton<StageManager>.Instance.SetCurrentStage(JigSingleton<StageManager>.Instance.CurrentStageIndex - 1, triggerEvent: false);
            }

            if (buttonIndex <= JigSingleton<StageManager>.Instance.CurrentStageIndex &&
                buttonIndex == JigSingleton<StageManager>.Instance.CurrentStageIndex)
            {
                JigSingleton<StageManager>.Instance.SetCurrentStage(JigSingleton<StageManager>.Instance.CurrentStageIndex + 1, triggerEvent: false);
            }

            JigSingleton<StageManager>.Instance.DeleteStageAtIndex(buttonIndex);

            _buttons.Remove(button.GetComponent<StepTileController>());
            // Deactivated before Destroy, which only takes effect at the end of the frame, so the
            // layout rebuild below no longer counts the tile.
            button.SetActive(false);
            Destroy(button);

            // Lets the step selection shift its indices past the deleted step.
            _stepSelection?.OnStepDeleted(buttonIndex);
            UpdateStageNumbers();
            UpdateEditButtonVisibility();

            if (ShowRibbonOverlays)
            {
                _transitionController.RedrawAllHandles();
            }

            // Layout is rebuilt before the group redraw, so the brackets measure the final
            // positions.
            LayoutRebuilder.ForceRebuildLayoutImmediate(ScrollRect.content);
            RedrawAnimationGroups();
        }

        #endregion

        /// <summary>
        /// Per-calculation snapshot of the original index, the dragged centre x and the content
        /// rect, passed to every resolver.
        /// </summary>
        private readonly struct DragContext
        {
            public readonly int FromIndex;
            public readonly float DraggedContentX;
            public readonly RectTransform ContentRect;

            public DragContext(int fromIndex, float draggedContentX, RectTransform contentRect)
            {
                FromIndex = fromIndex;
                DraggedContentX = draggedContentX;
                ContentRect = contentRect;
            }
        }

        /// <summary>
        /// Shape of the early resolvers: returning true with a placement ends
        /// CalculateDragPlacement there.
        /// </summary>
        private delegate bool DragPlacementResolver(DragContext ctx, int naturalPlacement,
            out AnimationGroupDragPlacement result);
    }
}
