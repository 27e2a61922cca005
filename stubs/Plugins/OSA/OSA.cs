// OSA replacement: a virtualised vertical scroll view. It keeps a scroll offset over content of the items' total
// height, and holds views holders only for the items the viewport shows: it takes one from the recycle bin (or
// makes one) for an item coming into view, binds it (UpdateViewsHolder), and recycles the holders of the items
// leaving it. Dragging and the wheel move the offset; Velocity moves it with deceleration.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Com.TheFallenGames.OSA.Core
{
    public interface IOSA
    {
        bool IsInitialized { get; }
        void ResetItems(int itemsCount, bool contentPanelEndEdgeStationary = false, bool keepVelocity = false);
    }

    public abstract class OSA<TParams, TItemViewsHolder> : MonoBehaviour, IOSA, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
        where TParams : BaseParams
        where TItemViewsHolder : BaseItemViewsHolder
    {
        [SerializeField] protected TParams _Params;

        protected readonly List<TItemViewsHolder> _VisibleItems = new List<TItemViewsHolder>();
        protected readonly List<TItemViewsHolder> _RecyclableItems = new List<TItemViewsHolder>();

        int _itemsCount;
        float _offset;
        bool _twinPassScheduled;
        bool _dragging;
        Vector2 _lastViewportSize;

        public TParams Parameters => _Params;
        public bool IsInitialized { get; private set; }
        public Vector2 Velocity { get; set; }
        public int VisibleItemsCount => _VisibleItems.Count;

        protected virtual void Start() => Init();

        public void Init()
        {
            if (IsInitialized) return;
            _Params.InitIfNeeded(transform as RectTransform ?? (RectTransform)gameObject.AddComponent(typeof(RectTransform)));
            _lastViewportSize = _Params.Viewport.rect.size;
            OnLayoutChanging();
            IsInitialized = true;
            Refresh();
        }

        protected virtual void Update()
        {
            if (!IsInitialized) return;
            if (_Params.Viewport.rect.size != _lastViewportSize)
            {
                _lastViewportSize = _Params.Viewport.rect.size;
                RebuildLayoutDueToScrollViewSizeChange();
            }
            if (!_dragging && Velocity != Vector2.zero)
            {
                SetOffset(_offset + Velocity.y * Time.deltaTime);
                Velocity *= Mathf.Pow(_Params.DecelerationRate, Time.deltaTime);
                if (Velocity.magnitude < 1f) Velocity = Vector2.zero;
            }
            if (_twinPassScheduled)
            {
                _twinPassScheduled = false;
                ComputeVisibility(false);
            }
        }

        public virtual int GetItemsCount() => _itemsCount;

        // The height of one item; subclasses measure their own.
        protected abstract float GetItemHeight(int index);

        // Called before a layout change (start, resize), to measure what the change depends on.
        protected virtual void OnLayoutChanging() { }

        protected abstract TItemViewsHolder CreateViewsHolder(int itemIndex);

        protected abstract void UpdateViewsHolder(TItemViewsHolder newOrRecycled);

        protected virtual void OnBeforeRecycleOrDisableViewsHolder(TItemViewsHolder inRecycleBinOrVisible, int newItemIndex) { }

        protected virtual void OnDestroyingViewsHolder(TItemViewsHolder vh) { }

        public virtual void ResetItems(int itemsCount, bool contentPanelEndEdgeStationary = false, bool keepVelocity = false)
        {
            if (!IsInitialized)
            {
                _itemsCount = Mathf.Max(0, itemsCount);
                return;
            }
            float fromEnd = MaxOffset - _offset;
            _itemsCount = Mathf.Max(0, itemsCount);
            if (!keepVelocity) Velocity = Vector2.zero;
            _Params.Content.sizeDelta = new Vector2(0f, ContentHeight);
            ComputeVisibility(true, contentPanelEndEdgeStationary ? MaxOffset - fromEnd : _offset);
        }

        public virtual void Refresh(bool contentPanelEndEdgeStationary = false, bool keepVelocity = false) =>
            ResetItems(GetItemsCount(), contentPanelEndEdgeStationary, keepVelocity);

        protected virtual void RebuildLayoutDueToScrollViewSizeChange()
        {
            OnLayoutChanging();
            Refresh(false, true);
            PostRebuildLayoutDueToScrollViewSizeChange();
        }

        protected virtual void PostRebuildLayoutDueToScrollViewSizeChange() { }

        public void ScheduleComputeVisibilityTwinPass(bool preferContentEndEdge = false) => _twinPassScheduled = true;

        // Scrolls so that the item's pivot point (0 top, 1 bottom of the item) sits at the given point of the viewport
        // (0 top, 1 bottom).
        public virtual void ScrollTo(int itemIndex, float normalizedOffsetFromViewportStart = 0f, float normalizedPositionOfItemPivotToUse = 0f)
        {
            if (!IsInitialized || _itemsCount == 0) return;
            itemIndex = Mathf.Clamp(itemIndex, 0, _itemsCount - 1);
            float target = ItemStart(itemIndex) + normalizedPositionOfItemPivotToUse * GetItemHeight(itemIndex)
                - normalizedOffsetFromViewportStart * ViewportHeight;
            Velocity = Vector2.zero;
            SetOffset(target);
        }

        // 1 is the start of the content, 0 its end, as a vertical ScrollRect's position.
        public double GetVirtualAbstractNormalizedScrollPosition() => MaxOffset <= 0f ? 1d : 1d - _offset / MaxOffset;

        public void SetVirtualAbstractNormalizedScrollPosition(double pos, bool computeVisibilityNow, out bool contentChanged)
        {
            float before = _offset;
            _offset = Mathf.Clamp((float)(1d - pos) * MaxOffset, 0f, MaxOffset);
            contentChanged = !Mathf.Approximately(before, _offset);
            if (computeVisibilityNow) ComputeVisibility(false);
            else _twinPassScheduled = true;
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            _dragging = true;
            Velocity = Vector2.zero;
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            SetOffset(_offset + eventData.delta.y);
            Velocity = new Vector2(0f, eventData.delta.y / Time.deltaTime);
        }

        public virtual void OnEndDrag(PointerEventData eventData) => _dragging = false;

        public virtual void OnScroll(PointerEventData eventData) => SetOffset(_offset - eventData.scrollDelta.y * _Params.ScrollSensitivity);

        protected float ViewportHeight => _Params.Viewport.rect.height;
        protected float ViewportWidth => _Params.Viewport.rect.width;

        float ItemStart(int index)
        {
            float y = _Params.ContentPadding.top;
            for (int i = 0; i < index; i++) y += GetItemHeight(i) + _Params.ContentSpacing;
            return y;
        }

        float ContentHeight => _itemsCount == 0 ? 0f : ItemStart(_itemsCount - 1) + GetItemHeight(_itemsCount - 1) + _Params.ContentPadding.bottom;

        float MaxOffset => Mathf.Max(0f, ContentHeight - ViewportHeight);

        void SetOffset(float offset)
        {
            offset = Mathf.Clamp(offset, 0f, MaxOffset);
            if (Mathf.Approximately(offset, _offset)) return;
            _offset = offset;
            ComputeVisibility(false);
        }

        void ComputeVisibility(bool rebindAll) => ComputeVisibility(rebindAll, _offset);

        void ComputeVisibility(bool rebindAll, float offset)
        {
            _offset = Mathf.Clamp(offset, 0f, MaxOffset);
            _Params.Content.anchoredPosition = new Vector2(0f, _offset);

            var wanted = new List<int>();
            float y = _Params.ContentPadding.top;
            for (int i = 0; i < _itemsCount && y < _offset + ViewportHeight; i++)
            {
                float h = GetItemHeight(i);
                if (y + h >= _offset) wanted.Add(i);
                y += h + _Params.ContentSpacing;
            }

            var kept = new Dictionary<int, TItemViewsHolder>();
            var leaving = new List<TItemViewsHolder>();
            foreach (TItemViewsHolder vh in _VisibleItems)
            {
                if (wanted.Contains(vh.ItemIndex) && !kept.ContainsKey(vh.ItemIndex)) kept[vh.ItemIndex] = vh;
                else leaving.Add(vh);
            }

            _VisibleItems.Clear();
            foreach (int index in wanted)
            {
                bool bind = rebindAll;
                if (!kept.TryGetValue(index, out TItemViewsHolder vh))
                {
                    bind = true;
                    if (leaving.Count > 0)
                    {
                        vh = leaving[leaving.Count - 1];
                        leaving.RemoveAt(leaving.Count - 1);
                        OnBeforeRecycleOrDisableViewsHolder(vh, index);
                    }
                    else if (_RecyclableItems.Count > 0)
                    {
                        vh = _RecyclableItems[_RecyclableItems.Count - 1];
                        _RecyclableItems.RemoveAt(_RecyclableItems.Count - 1);
                        OnBeforeRecycleOrDisableViewsHolder(vh, index);
                    }
                    else vh = CreateViewsHolder(index);
                }
                else if (bind) OnBeforeRecycleOrDisableViewsHolder(vh, index);

                vh.ItemIndex = index;
                vh.root.gameObject.SetActive(true);
                vh.root.anchorMin = new Vector2(0f, 1f);
                vh.root.anchorMax = new Vector2(1f, 1f);
                vh.root.pivot = new Vector2(0.5f, 1f);
                vh.root.sizeDelta = new Vector2(-_Params.ContentPadding.horizontal, GetItemHeight(index));
                vh.root.anchoredPosition = new Vector2((_Params.ContentPadding.left - _Params.ContentPadding.right) / 2f, -ItemStart(index));
                _VisibleItems.Add(vh);
                if (bind) UpdateViewsHolder(vh);
            }

            foreach (TItemViewsHolder vh in leaving)
            {
                OnBeforeRecycleOrDisableViewsHolder(vh, -1);
                vh.ItemIndex = -1;
                vh.root.gameObject.SetActive(false);
                _RecyclableItems.Add(vh);
            }
        }

        // Destroys every holder (visible ones are recycled first), for a change of their shape.
        protected void ClearViewsHolders()
        {
            foreach (TItemViewsHolder vh in _VisibleItems) OnBeforeRecycleOrDisableViewsHolder(vh, -1);
            foreach (TItemViewsHolder vh in _VisibleItems) { OnDestroyingViewsHolder(vh); Destroy(vh.root.gameObject); }
            foreach (TItemViewsHolder vh in _RecyclableItems) { OnDestroyingViewsHolder(vh); Destroy(vh.root.gameObject); }
            _VisibleItems.Clear();
            _RecyclableItems.Clear();
        }
    }
}
