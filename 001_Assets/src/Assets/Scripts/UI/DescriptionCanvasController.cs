/*
 * Keeps floating description labels from overlapping on screen. During a frame, each panel queues
 * its desired screen rectangle through ComputeCentralized. In LateUpdate the queued entries are
 * copied, sorted by desired y, then x, then panel id, and grouped into vertical columns _cellSize
 * pixels wide. Two passes then nudge them apart: a forward pass moves each label toward larger y,
 * clear of labels already placed, then, after a re-sort, a backward pass moves labels toward
 * smaller y, clear of those placed from the other end. Final positions go to each active panel and
 * the queue is emptied, so panels must queue again every frame; HideAllLabels and ShowHiddenLabels
 * separately fade labels and track them in HiddenLabels.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

namespace QuanoRen.UI
{
    public class DescriptionCanvasController : JigBase
    {
        [Header("Centralized placement")]
        [SerializeField] private float _cellSize = 80f;
        /// <summary>
        /// Gap kept between two labels that share horizontal space once they have been pushed
        /// apart.
        /// </summary>
        [SerializeField] private float _verticalPadding = 1f;

        /// <summary>
        /// Labels queued by ComputeCentralized for the current frame; LateUpdate clears it after
        /// placement.
        /// </summary>
        private readonly List<Entry> _entries = new(32);
        /// <summary>
        /// Sorted copy of _entries that the passes edit; Entry is a struct, so every change is
        /// written back by index.
        /// </summary>
        private readonly List<Entry> _workEntries = new(32);

        /// <summary>
        /// One list per column, each holding indices into _workEntries of labels already placed in
        /// the current pass; slots start null and are created on first use.
        /// </summary>
        private List<int>[] _xBucketLists = Array.Empty<List<int>>();
        /// <summary>
        /// Columns that became non-empty this pass, so clearing visits only those instead of every
        /// column.
        /// </summary>
        private readonly List<int> _activeXBuckets = new(32);
        private int _xBucketCount;

        /// <summary>
        /// Upper bound on how many times one label is re-checked and moved per pass, whatever the
        /// local crowding.
        /// </summary>
        private const int MAX_BUCKET_RESOLVE_ATTEMPTS = 12;

        public List<DescriptionPanelController> HiddenLabels;
        public float LabelLineWidth;
        public float ARLabelLineWidth;
        [NonSerialized] public float LabelLineScalingFactor;

        private Vector3 _anchorsScreenCenter;

        /// <summary>
        /// Total order for placement: lower desired y first, then lower x, then the panel's entity
        /// id, so ties resolve the same way every frame; a missing panel uses EntityId.None.
        /// </summary>
        private static readonly Comparison<Entry> _sortByDesiredYThenX =
            (a, b) =>
            {
                int yCmp = a.DesiredPosition.y.CompareTo(b.DesiredPosition.y);
                if (yCmp != 0)
                {
                    return yCmp;
                }

                int xCmp = a.DesiredPosition.x.CompareTo(b.DesiredPosition.x);
                if (xCmp != 0)
                {
                    return xCmp;
                }

                var aId = a.DescriptionPanel != null ? a.DescriptionPanel.GetEntityId() : EntityId.None;
                var bId = b.DescriptionPanel != null ? b.DescriptionPanel.GetEntityId() : EntityId.None;
                return aId.CompareTo(bId);
            };

        private void Start()
        {
            HiddenLabels = new List<DescriptionPanelController>();
            // Label line width per unit of the orbit camera's default distance.
            LabelLineScalingFactor = LabelLineWidth /
                                     GameManager.Instance.MainCamera.GetComponent<bl_CameraOrbit>().DefaultDistance;
        }

        private void LateUpdate()
        {
            // With nothing queued the frame ends here, and _anchorsScreenCenter keeps its previous
            // value.
            if (!PrepareWorkEntries(out var n))
            {
                return;
            }

            var verticalPadding = _verticalPadding;
            float bucketSize = Mathf.Max(1f, _cellSize);

            // Averages the world positions of visible elements and projects the mean to the
            // screen; the stored value is what later ComputeCentralized calls pass to
            // CalculateDesiredPlacement. For example, elements at x = 0 and x = 4 give a mean of 2
            // before projection.
            var screenCenter = Vector3.zero;
            var count = 0;

            var camera = GameManager.Instance.MainCamera;

            if (camera != null)
            {
                var e = ElementManager.Instance.GetVisibleJigElements(camera);
                for (var i = 0; i < e.Count; i++)
                {
                    screenCenter += e[i].transform.position;
                    count++;
                }

                if (count > 0)
                {
                    var avgWorld = screenCenter / count;
                    _anchorsScreenCenter = camera.WorldToScreenPoint(avgWorld);
                }
                else
                {
                    // No visible elements: falls back to the screen middle, e.g. (960, 540) on a
                    // 1920 by 1080 screen.
                    _anchorsScreenCenter = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0);
                }
            }
            else
            {
                _anchorsScreenCenter = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0);
            }

            // Columns must be sized before either pass computes bucket indices.
            EnsureXBuckets(bucketSize);
            ResolveForwardPass(n, bucketSize, verticalPadding);
            // The forward pass has changed desired y values, so the order is rebuilt before the
            // backward pass walks it from the top end.
            _workEntries.Sort(_sortByDesiredYThenX);
            ResolveBackwardPass(n, bucketSize, verticalPadding);
            ApplyFinalPlacement(n);

            // Every panel has to call ComputeCentralized again next frame to be placed.
            _entries.Clear();
        }

        private void EnsureXBuckets(float bucketSize)
        {
            // One column per _cellSize of screen width plus two spare, e.g. 1920 / 80 = 24 gives
            // 26. Array.Resize keeps lists for indices that survive and leaves new slots null.
            var newCount = Mathf.Max(1, Mathf.CeilToInt(Screen.width / bucketSize) + 2);
            if (newCount == _xBucketCount)
            {
                return;
            }

            Array.Resize(ref _xBucketLists, newCount);

            _xBucketCount = newCount;
        }

        /// <summary>
        /// Runs at the start of each pass, so a pass only ever sees labels it placed itself. The
        /// length check covers columns dropped by a shrink since they were recorded.
        /// </summary>
        private void ClearXBuckets()
        {
            for (var i = 0; i < _activeXBuckets.Count; i++)
            {
                var bucket = _activeXBuckets[i];
                if (bucket < _xBucketLists.Length)
                {
                    _xBucketLists[bucket]?.Clear();
                }
            }

            _activeXBuckets.Clear();
        }

        private void AddToXBuckets(int bucket, int index)
        {
            var list = _xBucketLists[bucket];
            if (list == null)
            {
                list = new List<int>(16);
                _xBucketLists[bucket] = list;
            }

            // The first index in a list marks the column as active for the next clear.
            if (list.Count == 0)
            {
                _activeXBuckets.Add(bucket);
            }

            list.Add(index);
        }

        /// <summary>
        /// Returns false when nothing was queued. Otherwise copies _entries into _workEntries,
        /// growing its capacity first, and sorts the copy.
        /// </summary>
        private bool PrepareWorkEntries(out int count)
        {
            count = _entries.Count;
            if (count == 0)
            {
                return false;
            }
            _workEntries.Clear();

            if (_workEntries.Capacity < count)
            {
                _workEntries.Capacity = count;
            }

            for (var i = 0; i < count; i++)
            {
                _workEntries.Add(_entries[i]);
            }

            _workEntries.Sort(_sortByDesiredYThenX);
            return true;
        }

        /// <summary>
        /// Attempts allowed for a label: labels already placed in its column and the two beside it,
        /// plus one, clamped to 1..12. Four neighbours give 5 attempts; twenty give 12.
        /// </summary>
        private int ComputeLocalResolveCap(int bucket)
        {
            var min = Mathf.Max(0, bucket - 1);
            var max = Mathf.Min(_xBucketCount - 1, bucket + 1);
            var localCount = 0;

            for (var i = min; i <= max; i++)
            {
                var list = _xBucketLists[i];
                if (list != null)
                {
                    localCount += list.Count;
                }
            }

            return Mathf.Clamp(localCount + 1, 1, MAX_BUCKET_RESOLVE_ATTEMPTS);
        }

        /// <summary>
        /// Walks labels in ascending order. Each one is clamped to the screen, then raised until
        /// its yMin sits padding above every placed label it overlaps, and is then added to its
        /// column so later labels avoid it. A move can create a new overlap with another neighbour,
        /// which is why the check repeats up to the local cap.
        /// </summary>
        private void ResolveForwardPass(int count, float bucketSize, float padding)
        {
            ClearXBuckets();

            for (var idx = 0; idx < count; idx++)
            {
                var e = _workEntries[idx];

                // A panel destroyed after it was queued compares equal to null under Unity's
                // equality; it is kept in place but never bucketed or moved.
                if (e.DescriptionPanel == null)
                {
                    _workEntries[idx] = e;
                    continue;
                }

                ClampEntryToScreen(ref e);

                var entryXMin = e.Rect.xMin;
                var entryXMax = e.Rect.xMax;
                // The column comes from the rectangle centre after clamping and is reused for the
                // whole loop, even if the label later moves sideways.
                var bucket = GetBucketIndex(e.Rect.center.x, bucketSize);
                var localCap = ComputeLocalResolveCap(bucket);

                for (var attempt = 0; attempt < localCap; attempt++)
                {
                    var requiredYMin = ComputeRequiredYMin(ref e, entryXMin, entryXMax, bucket, padding);

                    if (requiredYMin <= e.Rect.yMin)
                    {
                        break;
                    }

                    // Rect and DesiredPosition move by the same dy so the overlap tests and the
                    // applied position stay in step.
                    var previousY = e.DesiredPosition.y;
                    var dy = requiredYMin - e.Rect.yMin;
                    e.Rect.y += dy;
                    e.DesiredPosition.y += dy;

                    ClampEntryToScreen(ref e);

                    // If the screen clamp undoes the move, the label is pinned at an edge and
                    // further attempts could not change it.
                    if (Mathf.Approximately(e.DesiredPosition.y, previousY))
                    {
                        break;
                    }
                }

                _workEntries[idx] = e;
                AddToXBuckets(bucket, idx);
            }
        }

        /// <summary>
        /// Mirror of the forward pass: walks from the last sorted entry down, pulls each label's
        /// yMax to padding below every placed overlapping label, and buckets it. Labels the forward
        /// pass pushed into a screen edge can be moved back this way.
        /// </summary>
        private void ResolveBackwardPass(int count, float bucketSize, float padding)
        {
            ClearXBuckets();
            for (var idx = count - 1; idx >= 0; idx--)
            {
                var e = _workEntries[idx];
                if (e.DescriptionPanel == null)
                {
                    _workEntries[idx] = e;
                    continue;
                }
                ClampEntryToScreen(ref e);
                var entryXMin = e.Rect.xMin;
                var entryXMax = e.Rect.xMax;
                var bucket = GetBucketIndex(e.Rect.center.x, bucketSize);
                var localCap = ComputeLocalResolveCap(bucket);
                for (var attempt = 0; attempt < localCap; attempt++)
                {
                    var requiredYMax = ComputeRequiredYMax(ref e, entryXMin, entryXMax, bucket, padding);
                    if (requiredYMax >= e.Rect.yMax)
                    {
                        break;
                    }
                    var previousY = e.DesiredPosition.y;
                    var dy = requiredYMax - e.Rect.yMax;
                    e.Rect.y += dy;
                    e.DesiredPosition.y += dy;
                    ClampEntryToScreen(ref e);
                    if (Mathf.Approximately(e.DesiredPosition.y, previousY))
                    {
                        break;
                    }
                }
                _workEntries[idx] = e;
                AddToXBuckets(bucket, idx);
            }
        }

        /// <summary>
        /// Only panels active in the hierarchy receive a position; inactive ones keep whatever they
        /// had.
        /// </summary>
        private void ApplyFinalPlacement(int count)
        {
            for (var i = 0; i < count; i++)
            {
                var e = _workEntries[i];
                if (e.DescriptionPanel != null && e.DescriptionPanel.gameObject.activeInHierarchy)
                {
                    e.DescriptionPanel.ApplyCentralizedPosition(e.DesiredPosition);
                }
            }
        }

        private int GetBucketIndex(float screenX, float bucketSize)
        {
            // Floors x into a column and clamps it into range, e.g. x = 250 with size 80 gives 3;
            // negative x gives 0 and x past the right edge gives the last column.
            var raw = Mathf.FloorToInt(screenX / bucketSize);
            return Mathf.Clamp(raw, 0, _xBucketCount - 1);
        }

        /// <summary>
        /// Returns the smallest yMin that clears every placed label in this column and the two
        /// beside it that shares horizontal space with the entry. Example: another label ending at
        /// yMax 100 with padding 1, and the entry spanning 90..120, gives 101. Labels that lie
        /// entirely beyond the entry's yMax are ignored, as are entries for the same panel.
        /// </summary>
        private float ComputeRequiredYMin(ref Entry entry, float entryXMin, float entryXMax, int bucket, float padding)
        {
            var requiredYMin = entry.Rect.yMin;

            var minBucket = Mathf.Max(0, bucket - 1);
            var maxBucket = Mathf.Min(_xBucketCount - 1, bucket + 1);

            for (var b = minBucket; b <= maxBucket; b++)
            {
                var list = _xBucketLists[b];
                if (list == null || list.Count == 0)
                {
                    continue;
                }

                for (var i = 0; i < list.Count; i++)
                {
                    var other = _workEntries[list[i]];
                    if (other.DescriptionPanel == null || other.DescriptionPanel == entry.DescriptionPanel)
                    {
                        continue;
                    }

                    // Rectangles that only touch at an edge do not count as sharing horizontal
                    // space.
                    if (entryXMax <= other.Rect.xMin || entryXMin >= other.Rect.xMax)
                    {
                        continue;
                    }

                    var overlapsWithPadding =
                        entry.Rect.yMin < other.Rect.yMax + padding &&
                        entry.Rect.yMax > other.Rect.yMin;

                    if (!overlapsWithPadding)
                    {
                        continue;
                    }

                    var candidate = other.Rect.yMax + padding;
                    if (candidate > requiredYMin)
                    {
                        requiredYMin = candidate;
                    }
                }
            }

            return requiredYMin;
        }

        /// <summary>
        /// Counterpart of ComputeRequiredYMin: returns the largest yMax that sits padding below
        /// every overlapping placed label, ignoring labels entirely below the entry's yMin. Another
        /// label starting at yMin 200, with padding 1 and the entry spanning 180..210, gives 199.
        /// </summary>
        private float ComputeRequiredYMax(ref Entry entry, float entryXMin, float entryXMax, int bucket, float padding)
        {
            var requiredYMax = entry.Rect.yMax;

            var minBucket = Mathf.Max(0, bucket - 1);
            var maxBucket = Mathf.Min(_xBucketCount - 1, bucket + 1);

            for (var b = minBucket; b <= maxBucket; b++)
            {
                var list = _xBucketLists[b];
                if (list == null || list.Count == 0)
                {
                    continue;
                }

                for (var i = 0; i < list.Count; i++)
                {
                    var other = _workEntries[list[i]];
                    if (other.DescriptionPanel == null || other.DescriptionPanel == entry.DescriptionPanel)
                    {
                        continue;
                    }

                    if (entryXMax <= other.Rect.xMin || entryXMin >= other.Rect.xMax)
                    {
                        continue;
                    }

                    var overlapsWithPadding =
                        entry.Rect.yMax > other.Rect.yMin - padding &&
                        entry.Rect.yMin < other.Rect.yMax;

                    if (!overlapsWithPadding)
                    {
                        continue;
                    }

                    var candidate = other.Rect.yMin - padding;
                    if (candidate < requiredYMax)
                    {
                        requiredYMax = candidate;
                    }
                }
            }

            return requiredYMax;
        }

        /// <summary>
        /// Asks the panel to move its position inside the screen for the given size, then shifts
        /// Rect by the same delta so both fields describe the same place. Returns true only when
        /// something moved.
        /// </summary>
        private static bool ClampEntryToScreen(ref Entry entry)
        {
            if (entry.DescriptionPanel == null)
            {
                return false;
            }

            var currentPosition = entry.DesiredPosition;
            var clamped =
                entry.DescriptionPanel.ClampPositionWithinScreen(
                    currentPosition,
                    entry.Rect.width,
                    entry.Rect.height
                );

            if (clamped == currentPosition)
            {
                return false;
            }

            var delta = clamped - currentPosition;
            entry.DesiredPosition = clamped;
            entry.Rect.x += delta.x;
            entry.Rect.y += delta.y;
            return true;
        }

        /// <summary>
        /// Queues a panel for placement this frame. Nothing is queued for a null panel or when
        /// CalculateDesiredPlacement returns false, in which case that panel is not moved this
        /// frame.
        /// </summary>
        public void ComputeCentralized(DescriptionPanelController panel, Vector3 anchorWorld)
        {
            if (panel == null)
            {
                return;
            }

            if (!panel.CalculateDesiredPlacement(
                    anchorWorld,
                    _anchorsScreenCenter,
                    out var desiredPosition,
                    out var anchorScreen,
                    out var rect))
            {
                return;
            }

            _entries.Add(new Entry
            {
                DescriptionPanel = panel,
                AnchorWorld = anchorWorld,
                AnchorScreen = anchorScreen,
                DesiredPosition = desiredPosition,
                Rect = rect
            });
        }

        /// <summary>
        /// Fades out every child panel, including inactive ones, except those whose anchor is both
        /// an inner parent and a single object model. Each panel that was not already hidden is
        /// flagged and recorded once in HiddenLabels. The fade uses 0 seconds when immediate and
        /// 0.4 seconds otherwise, and only runs on panels active in the hierarchy.
        /// </summary>
        public void HideAllLabels(bool immediate = false)
        {
            var descriptionElements = GetComponentsInChildren<DescriptionPanelController>(true);
            foreach (var descriptionPanel in descriptionElements)
            {
                if (descriptionPanel.AnchorElement.IsInnerParent() && descriptionPanel.AnchorElement.IsSingleObjectModel())
                {
                    continue;
                }
                if (!descriptionPanel.IsHidden)
                {
                    HiddenLabels.Add(descriptionPanel);
                    descriptionPanel.IsHidden = true;
                }

                if (descriptionPanel.gameObject.activeInHierarchy)
                {
                    if (immediate)
                    {
                        descriptionPanel.FadeOut(false, 0);
                    }
                    else
                    {
                        descriptionPanel.FadeOut(false, 0.4f);
                    }
                }
            }
        }

        public void ShowHiddenLabels()
        {
            // In AR with the labels toggle off, nothing is restored and HiddenLabels is left
            // intact for a later call.
            if (GameManager.Instance.IsAR && !UIController.Instance.MainCanvasController.ARUIPanelController
                    .LabelsToggleButton.IsOn)
            {
                return;
            }

            foreach (var descriptionPanel in HiddenLabels)
            {
                if (descriptionPanel == null)
                {
                    continue;
                }
                
                if (descriptionPanel.AnchorElement.IsInnerParent() && descriptionPanel.AnchorElement.IsSingleObjectModel())
                {
                    continue;
                }
                // Only always-on descriptions fade back in; the rest are merely marked not hidden.
                if (descriptionPanel.DescriptionElement.IsDescriptionAlwaysOn)
                {
                    descriptionPanel.FadeIn();
                }
                descriptionPanel.IsHidden = false;
            }

            // Emptied even for entries skipped above, so those are no longer tracked.
            HiddenLabels.Clear();
        }

        /// <summary>
        /// One queued label: its panel, the anchor in world and screen space, the position to apply
        /// and the screen rectangle used for the overlap tests.
        /// </summary>
        private struct Entry
        {
            public DescriptionPanelController DescriptionPanel;
            public Vector3 AnchorWorld;
            public Vector3 AnchorScreen;
            public Vector3 DesiredPosition;
            public Rect Rect;
        }
    }
}
