/*
 * Shows library model entries in a recycling grid and manages each tile's thumbnail as cells are
 * reused. Start creates the data helper that the utility methods change, and each of them notifies
 * the adapter afterwards. Binding a cell reloads its thumbnail only when the entry reference
 * changes or a placeholder is still shown. Recycling a cell aborts its pending thumbnail download
 * and destroys its loaded texture. A flag set during scroll-view resizes, and cleared by the next
 * Refresh, keeps downloads alive during re-layout.
 */
using Com.TheFallenGames.OSA.CustomAdapters.GridView;
using Com.TheFallenGames.OSA.DataHelpers;
using QuanoRen.Library;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace QuanoRen.UI
{
    public class ScrollGridAdapter : GridAdapter<GridParams, GenericTileViewsHolder>
    {
        public bool FreezeContentEndEdgeOnCountChange;
        public SimpleDataHelper<LibraryEntry<LibraryModel>> Data { get; private set; }

        #region Extra Functionality

        /// <summary>
        /// Number of cell bindings between forced unloads of unused assets. At 50, every 50th
        /// binding frees textures from destroyed tiles.
        /// </summary>
        [SerializeField] private int _CGRate = 50;
        private int _CGCounter;

        #endregion

        /// <summary>
        /// True from a scroll-view size change until the following Refresh completes. It tells the
        /// recycle hook that removed cells are only being re-laid out.
        /// </summary>
        private bool _isResizing;

        #region Adapter Methods

        protected override void Start()
        {
            // The data helper must exist before base.Start, which can start querying items.
            Data = new SimpleDataHelper<LibraryEntry<LibraryModel>>(this);
            base.Start();
        }

        protected override void RebuildLayoutDueToScrollViewSizeChange()
        {
            _isResizing = true;
            base.RebuildLayoutDueToScrollViewSizeChange();
        }

        public override void Refresh(bool contentPanelEndEdgeStationary = false, bool keepVelocity = false)
        {
            try
            {
                base.Refresh(contentPanelEndEdgeStationary, keepVelocity);
            }
            finally
            {
                // Cleared in finally so the flag cannot stay set after Refresh throws, which would
                // keep thumbnail downloads alive on later recycles.
                _isResizing = false;
            }
        }


        protected override void UpdateCellViewsHolder(GenericTileViewsHolder viewHolder)
        {
            LibraryEntry<LibraryModel> entry = Data[viewHolder.ItemIndex];

            // Compared before the entry is overwritten on the next line, because the old entry
            // decides whether the thumbnail must be reloaded.
            bool sameEntry = IsSameLibraryEntry(viewHolder.Controller.LibraryEntry, entry);

            bool showPlaceholder = viewHolder.Controller.IsShowingPlaceholder();
            viewHolder.Controller.LibraryEntry = entry;

            if (!sameEntry || showPlaceholder)
            {
                // Entries that are not public get the unknown placeholder, and public entries get
                // the normal one. Either shows until SetThumbnail loads the real image.
                if (entry.Visibility != "public")
                {
                    viewHolder.ThumbnailImage.texture = viewHolder.Controller.PlaceHolderUnknown;
                }
                else
                {
                    viewHolder.ThumbnailImage.texture = viewHolder.Controller.PlaceHolder;
                }

                viewHolder.Controller.SetThumbnail(entry.ThumbnailUrl);
            }

            viewHolder.TitleText.text = entry.DisplayName;
            viewHolder.Controller.ModelId = entry.Id;
            viewHolder.Controller.ModelUri = entry.Item.ItemUrl;

            _CGCounter++;
            // Periodic unloading is skipped in the offline demo, and the counter then keeps
            // growing without resetting.
            if (!JigSingleton<ServerManager>.Instance.IsOfflineDemo && _CGCounter >= _CGRate)
            {
                _CGCounter = 0;
                JigUtilities.UnloadUnusedAssets();
            }
        }

        protected override void OnBeforeRecycleOrDisableCellViewsHolder(GenericTileViewsHolder inRecycleBinOrVisible, int newItemIndex)
        {
            base.OnBeforeRecycleOrDisableCellViewsHolder(inRecycleBinOrVisible, newItemIndex);

            // Cleanup is skipped in the offline demo, while the tutorial runs, and when no
            // UIController exists. Thumbnails then stay loaded.
            if (!JigSingleton<ServerManager>.Instance.IsOfflineDemo && 
                JigSingleton<UIController>.Instance != null && 
                !JigSingleton<UIController>.Instance.TutoController.IsTutorial)
            {
                // A cell that will be rebound to the same entry object keeps its download and
                // texture, since UpdateCellViewsHolder will not reload them.
                bool recycledWithSameEntry = newItemIndex >= 0 &&
                    newItemIndex < Data.Count && 
                    IsSameLibraryEntry(inRecycleBinOrVisible.Controller.LibraryEntry, Data[newItemIndex]);

                // Don't release loading requests when the size is changing.
                bool recycledWhileResizing = newItemIndex < 0 && _isResizing;

                if (recycledWithSameEntry || recycledWhileResizing)
                {
                    return;
                }

                // Pending downloads are keyed by the thumbnail file name without extension, for
                // example ".../abc123.png" aborts "abc123".
                JigSingleton<ServerManager>.Instance.AbortRequest(Path.GetFileNameWithoutExtension(inRecycleBinOrVisible.Controller.LibraryEntry.ThumbnailUrl));
                // Only downloaded textures are destroyed. The two placeholders are shared by every
                // tile, and destroying them would blank other cells.
                if (inRecycleBinOrVisible.Controller.ModelThumbnail.texture != null
                    && inRecycleBinOrVisible.Controller.ModelThumbnail.texture != inRecycleBinOrVisible.Controller.PlaceHolder
                    && inRecycleBinOrVisible.Controller.ModelThumbnail.texture != inRecycleBinOrVisible.Controller.PlaceHolderUnknown)
                    Destroy(inRecycleBinOrVisible.Controller.ModelThumbnail.texture);
            }
        }

        #endregion Adapter Methods

        /// <summary>
        /// Uses reference identity, not field equality, and a null current entry never matches. A
        /// cell bound for the first time therefore always loads its thumbnail.
        /// </summary>
        static bool IsSameLibraryEntry(LibraryEntry<LibraryModel> currentEntry, LibraryEntry<LibraryModel> nextEntry)
                => currentEntry != null && ReferenceEquals(currentEntry, nextEntry);


        #region Utility Methods

        public void AddItem(LibraryEntry<LibraryModel> item)
        {
            if (Data == null)
                return;

            Data.List?.Add(item);
            // The adapter recounts and redraws only after this notification. False is passed on
            // every mutation here.
            Data.NotifyListChangedExternally(false);
        }


        /// <summary>
        /// Inserts the items at the given position,
        /// e.g if 5 is passed, insertion is done at array[5];
        /// 0 will add right at the beginning
        /// </summary>
        public void AddItemsAt(int index, List<LibraryEntry<LibraryModel>> items)
        {
            if (Data == null)
                return;

            Data.List?.InsertRange(index, items);
            Data.NotifyListChangedExternally(false);
        }


        public void RemoveItem(int index)
        {
            if (Data == null)
                return;

            Data.List?.RemoveAt(index);
            Data.NotifyListChangedExternally(false);
        }

        public void RemoveItem(LibraryEntry<LibraryModel> item)
        {
            if (Data == null)
                return;

            Data.List?.Remove(item);
            Data.NotifyListChangedExternally(false);
        }

        public void RemoveItemsFrom(int index, int count)
        {
            if (Data == null)
                return;

            Data.List.RemoveRange(index, count);
            Data.NotifyListChangedExternally(false);
        }

        public void RemoveAllItems()
        {
            if (Data == null)
                return;

            Data.List?.Clear();
            Data.NotifyListChangedExternally(false);
        }

        /// <summary>
        /// Replaces the whole list. A non-empty list scrolls back to the start, and velocity is
        /// zeroed so leftover inertia does not carry the new content.
        /// </summary>
        public void SetItems(List<LibraryEntry<LibraryModel>> items)
        {
            if (Data == null)
                return;

            Data.List?.Clear();
            Data.List?.AddRange(items);
            Data.NotifyListChangedExternally(false);

            if (items.Count > 0)
                ScrollTo(0, 0, 0);
            Velocity = Vector2.zero;
        }

        #endregion

    }
}
