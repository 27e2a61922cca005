// OSA replacement: the views holders, the plain objects that keep the views of one item (a row of the grid, or a
// cell of a row) and its index, and are bound again to another index when recycled.
using UnityEngine;
using UnityEngine.UI;

namespace Com.TheFallenGames.OSA.Core
{
    public abstract class AbstractViewsHolder
    {
        public RectTransform root;
        public int ItemIndex { get; set; } = -1;

        public virtual void Init(GameObject rootPrefabGO, RectTransform parent, int itemIndex, bool activateRootGameObject = true, bool callCollectViews = true)
        {
            GameObject go = Object.Instantiate(rootPrefabGO, parent, false);
            root = go.GetComponent<RectTransform>() ?? go.AddComponent<RectTransform>();
            ItemIndex = itemIndex;
            if (activateRootGameObject) go.SetActive(true);
            if (callCollectViews) CollectViews();
        }

        public virtual void CollectViews() { }
    }

    public abstract class BaseItemViewsHolder : AbstractViewsHolder { }
}

namespace Com.TheFallenGames.OSA.CustomAdapters.GridView
{
    public class CellViewsHolder : Core.BaseItemViewsHolder
    {
        // The object holding the cell's visible parts: a child named "Views" if there is one, else the root.
        public RectTransform views;
        public LayoutElement rootLayoutElement;

        public override void CollectViews()
        {
            base.CollectViews();
            views = root.Find("Views") as RectTransform ?? root;
            rootLayoutElement = root.GetComponent<LayoutElement>() ?? root.gameObject.AddComponent<LayoutElement>();
        }
    }

    public class CellGroupViewsHolder<TCellVH> : Core.BaseItemViewsHolder where TCellVH : CellViewsHolder, new()
    {
        RectTransform _cellPrefab;

        public TCellVH[] ContainingCellViewsHolders { get; private set; } = new TCellVH[0];
        public int NumActiveCells { get; set; }
        public int Capacity => ContainingCellViewsHolders.Length;

        public virtual void Init(GameObject groupPrefab, RectTransform parent, int itemIndex, RectTransform cellPrefab, int numCellsPerGroup)
        {
            _cellPrefab = cellPrefab;
            ContainingCellViewsHolders = new TCellVH[numCellsPerGroup];
            Init(groupPrefab, parent, itemIndex);
        }

        // Makes the row's cells from the cell prefab.
        public override void CollectViews()
        {
            base.CollectViews();
            GameObject prefab = _cellPrefab != null ? _cellPrefab.gameObject : new GameObject("Cell", typeof(RectTransform));
            for (int i = 0; i < ContainingCellViewsHolders.Length; i++)
            {
                var cell = new TCellVH();
                cell.Init(prefab, root, -1);
                cell.root.anchorMin = cell.root.anchorMax = new Vector2(0f, 1f);
                cell.root.pivot = new Vector2(0f, 1f);
                ContainingCellViewsHolders[i] = cell;
            }
        }
    }
}
