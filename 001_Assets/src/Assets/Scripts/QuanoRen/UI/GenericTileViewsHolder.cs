/*
 * Binds one grid cell to its views: after the base collects the cell root, it finds the tile
 * controller on that root or an ancestor, then the thumbnail image and label under fixed child
 * paths.
 */
using Com.TheFallenGames.OSA.CustomAdapters.GridView;
using frame8.Logic.Misc.Other.Extensions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class GenericTileViewsHolder : CellViewsHolder
    {
        public ModelTileController Controller;
        public TextMeshProUGUI TitleText;
        public RawImage ThumbnailImage;

        public override void CollectViews()
        {
            base.CollectViews();

            Controller = views.GetComponentInParent<ModelTileController>();
            views.GetComponentAtPath("Thumbnail", out ThumbnailImage);
            views.GetComponentAtPath("Label", out TitleText);
        }
    }
}
