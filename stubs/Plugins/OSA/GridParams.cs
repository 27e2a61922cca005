// OSA (Optimized ScrollView Adapter) replacement: the grid parameters whose cell-group prefab a project subclass gives.
using System;
using UnityEngine;

namespace Com.TheFallenGames.OSA.CustomAdapters.GridView
{
    [Serializable]
    public class GridParams
    {
        protected virtual GameObject CreateCellGroupPrefabGameObject() => null;
    }
}
