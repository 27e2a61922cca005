// OSA replacement: the grid, an OSA whose items are rows (cell groups) of CurrentUsedNumCellsPerGroup cells. Item
// indices given to and by the grid's public members are cell indices.
using UnityEngine;

namespace Com.TheFallenGames.OSA.CustomAdapters.GridView
{
    public abstract class GridAdapter<TParams, TCellVH> : Core.OSA<TParams, CellGroupViewsHolder<TCellVH>>
        where TParams : GridParams
        where TCellVH : CellViewsHolder, new()
    {
        protected int _CellsCount;

        int _groupCapacity;

        public int CellsCount => _CellsCount;

        public override int GetItemsCount() => _CellsCount;

        int CellsPerGroup => Mathf.Max(1, _Params.CurrentUsedNumCellsPerGroup);

        protected override void OnLayoutChanging()
        {
            int perGroup = _Params.ComputeCellsPerGroup(ViewportWidth);
            if (perGroup != _groupCapacity)
            {
                ClearViewsHolders();
                _groupCapacity = perGroup;
            }
        }

        public override void ResetItems(int cellsCount, bool contentPanelEndEdgeStationary = false, bool keepVelocity = false)
        {
            _CellsCount = Mathf.Max(0, cellsCount);
            base.ResetItems((_CellsCount + CellsPerGroup - 1) / CellsPerGroup, contentPanelEndEdgeStationary, keepVelocity);
        }

        public override void ScrollTo(int cellIndex, float normalizedOffsetFromViewportStart = 0f, float normalizedPositionOfItemPivotToUse = 0f) =>
            base.ScrollTo(cellIndex / CellsPerGroup, normalizedOffsetFromViewportStart, normalizedPositionOfItemPivotToUse);

        protected override float GetItemHeight(int index) => _Params.CellSize.y;

        protected virtual CellGroupViewsHolder<TCellVH> GetNewCellGroupViewsHolder() => new CellGroupViewsHolder<TCellVH>();

        protected override CellGroupViewsHolder<TCellVH> CreateViewsHolder(int itemIndex)
        {
            CellGroupViewsHolder<TCellVH> vh = GetNewCellGroupViewsHolder();
            vh.Init(_Params.GetGroupPrefab(), _Params.Content, itemIndex, _Params.Grid.CellPrefab, CellsPerGroup);
            return vh;
        }

        // Binds the row's cells to their cell indices and hides the slots past the last cell.
        protected override void UpdateViewsHolder(CellGroupViewsHolder<TCellVH> newOrRecycled)
        {
            Vector2 cellSize = _Params.CellSize;
            int first = newOrRecycled.ItemIndex * CellsPerGroup;
            int active = 0;
            for (int i = 0; i < newOrRecycled.Capacity; i++)
            {
                TCellVH cell = newOrRecycled.ContainingCellViewsHolders[i];
                int cellIndex = first + i;
                bool show = cellIndex < _CellsCount;
                cell.root.gameObject.SetActive(show);
                if (!show)
                {
                    cell.ItemIndex = -1;
                    continue;
                }
                active++;
                cell.ItemIndex = cellIndex;
                cell.root.sizeDelta = cellSize;
                cell.root.anchoredPosition = new Vector2(i * (cellSize.x + _Params.Grid.CellSpacing), 0f);
                UpdateCellViewsHolder(cell);
            }
            newOrRecycled.NumActiveCells = active;
        }

        protected abstract void UpdateCellViewsHolder(TCellVH viewsHolder);

        protected override void OnBeforeRecycleOrDisableViewsHolder(CellGroupViewsHolder<TCellVH> inRecycleBinOrVisible, int newItemIndex)
        {
            base.OnBeforeRecycleOrDisableViewsHolder(inRecycleBinOrVisible, newItemIndex);
            for (int i = 0; i < inRecycleBinOrVisible.Capacity; i++)
            {
                TCellVH cell = inRecycleBinOrVisible.ContainingCellViewsHolders[i];
                if (cell.ItemIndex < 0) continue;
                int newCellIndex = newItemIndex < 0 ? -1 : newItemIndex * CellsPerGroup + i;
                OnBeforeRecycleOrDisableCellViewsHolder(cell, newCellIndex < _CellsCount ? newCellIndex : -1);
            }
        }

        protected virtual void OnBeforeRecycleOrDisableCellViewsHolder(TCellVH inRecycleBinOrVisible, int newItemIndex) { }
    }
}
