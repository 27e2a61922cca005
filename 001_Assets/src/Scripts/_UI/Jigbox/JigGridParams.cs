/*
 * Supplies the serialized `_cellGroupPrefab` as the cell-group template that the grid parameters
 * base class requests through this override.
 */
using System;
using Com.TheFallenGames.OSA.CustomAdapters.GridView;
using UnityEngine;

namespace QuanoRen.UI
{
    [Serializable] public class JigGridParams : GridParams
    {
        [SerializeField] private GameObject _cellGroupPrefab;

        protected override GameObject CreateCellGroupPrefabGameObject()
        {
            return _cellGroupPrefab;
        }
    }
}
