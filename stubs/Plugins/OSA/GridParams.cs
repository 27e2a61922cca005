// OSA (Optimized ScrollView Adapter) replacement: the scroll view's and the grid's parameters. The viewport is the
// adapter's own rect unless given; the content is made under it when not given. The cell-group prefab is the one a
// project subclass gives, or an empty row object.
using System;
using UnityEngine;

namespace Com.TheFallenGames.OSA.Core
{
    [Serializable]
    public class BaseParams
    {
        // Given by code, or found/made at start (not filled as a scene's fields would be: a blank child is no viewport).
        [NonSerialized] public RectTransform Content;
        [NonSerialized] public RectTransform Viewport;
        public float ContentSpacing;
        public RectOffset ContentPadding = new RectOffset();
        public float DecelerationRate = 0.135f;
        public float ScrollSensitivity = 20f;

        internal void InitIfNeeded(RectTransform owner)
        {
            if (Viewport == null) Viewport = owner;
            if (Content == null)
            {
                Transform existing = Viewport.Find("Content");
                Content = existing as RectTransform ?? (RectTransform)new GameObject("Content", typeof(RectTransform)).transform;
                Content.SetParent(Viewport, false);
            }
            Content.anchorMin = new Vector2(0f, 1f);
            Content.anchorMax = new Vector2(1f, 1f);
            Content.pivot = new Vector2(0.5f, 1f);
        }
    }
}

namespace Com.TheFallenGames.OSA.CustomAdapters.GridView
{
    [Serializable]
    public class GridConfig
    {
        public RectTransform CellPrefab;
        // Cells a row holds at most; 0 or less: as many as fit the viewport's width.
        public int MaxCellsPerGroup = -1;
        public bool PreserveCellAspectRatio = true;
        public float CellSpacing;
    }

    [Serializable]
    public class GridParams : Core.BaseParams
    {
        public GridConfig Grid = new GridConfig();

        public int CurrentUsedNumCellsPerGroup { get; private set; } = 1;

        GameObject _groupPrefab;

        protected virtual GameObject CreateCellGroupPrefabGameObject() => null;

        public GameObject GetGroupPrefab()
        {
            if (_groupPrefab != null) return _groupPrefab;
            _groupPrefab = CreateCellGroupPrefabGameObject();
            if (_groupPrefab == null)
            {
                _groupPrefab = new GameObject("CellGroupPrefab", typeof(RectTransform));
                _groupPrefab.SetActive(false);
            }
            return _groupPrefab;
        }

        public Vector2 CellSize
        {
            get
            {
                if (Grid.CellPrefab == null) return new Vector2(100f, 100f);
                Rect r = Grid.CellPrefab.rect;
                return new Vector2(Mathf.Max(1f, r.width), Mathf.Max(1f, r.height));
            }
        }

        // How many cells a row holds for a viewport of this width.
        public int ComputeCellsPerGroup(float viewportWidth)
        {
            float available = viewportWidth - ContentPadding.horizontal + Grid.CellSpacing;
            int fit = Mathf.Max(1, Mathf.FloorToInt(available / (CellSize.x + Grid.CellSpacing)));
            CurrentUsedNumCellsPerGroup = Grid.MaxCellsPerGroup > 0 ? Mathf.Min(fit, Grid.MaxCellsPerGroup) : fit;
            return CurrentUsedNumCellsPerGroup;
        }
    }
}
