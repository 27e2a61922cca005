/*
 * Shows jig tiles in a grid, either as a flat list sorted by date, name or views, or grouped into
 * collapsible categories with header rows. SetItems wraps each metadata object in a tile model in
 * _data, rebuilds the category groups and then reapplies the current sort. NotifyDataListChanged
 * rebuilds _filteredData (search matches, or the category layout padded with header and footer
 * cells) and resets the grid's item count. The grid always indexes CurrentData, which is
 * _filteredData when set and _data otherwise. Thumbnails are loaded the first time a cell is
 * bound, and a queue capped at 120 destroys its oldest texture when full.
 */
using System.Collections.Generic;
using System.Linq;
using Com.TheFallenGames.OSA.CustomAdapters.GridView;
using Com.TheFallenGames.OSA.CustomAdapters.GridView.Specialized.GridWithCategories;
using DG.Tweening;
using frame8.Logic.Misc.Other.Extensions;
using QuanoRen.Core.Attributes;
using SVGImporter;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class JigGridAdapter : GridAdapter<JigGridParams, JigTileViewsHolder>
    {
        /// <summary>
        /// Every tile model, in the current sort order; the sort branches replace this list with a
        /// new one rather than sorting it in place.
        /// </summary>
        private List<JigTileModel> _data = new List<JigTileModel>();
        /// <summary>
        /// Null when there is no search text and the sort is not Category, so CurrentData then
        /// falls back to _data.
        /// </summary>
        private List<JigTileModel> _filteredData;
        private List<CategoryModel> _categories = new List<CategoryModel>();

        private string _filterString;

        /// <summary>
        /// Cells per row used by the last category layout; a size change that alters this value
        /// forces the header and footer padding to be rebuilt.
        /// </summary>
        private int _lastKnownNumberOfCellsPerGroup;
        /// <summary>
        /// Passed to ResetItems so scroll momentum survives count changes.
        /// </summary>
        private readonly bool _keepVelocityOnCountChange = true;
        private const string DEFAULT_CATEGORY_NAME = "No category";

        public enum SortType
        {
            [StringValue("category")] Category,
            [StringValue("date created")] DateCreated,
            [StringValue("date modified")] DateUpdated,
            [StringValue("name")] Name,
            [StringValue("number of views")] ViewCount,
        }

        public enum JigShareFilterType
        {
            [StringValue("Show all")] All,
            [StringValue("Show shared with team")] SharedOnly,
            [StringValue("Show non-shared")] NonShared,
            [StringValue("Show shared with me")] SharedWithMe
        }

        public SortType CurrentSortType { get; private set; } = SortType.DateUpdated;

        public List<JigTileModel> CurrentData => _filteredData ?? _data;
        public int JigCount => _data.Count;

        /// <summary>
        /// Holds received thumbnails in arrival order so the oldest can be destroyed once the cap
        /// is reached.
        /// </summary>
        private readonly Queue<Texture> _thumbnailTexturePool = new(THUMBNAIL_POOL_MAX_SIZE);

        public bool IsDeleteJigModeActive{ get; set; }

        private const int THUMBNAIL_POOL_MAX_SIZE = 120;

        /// <summary>
        /// At 120 queued textures, the 121st call dequeues and destroys the first one before
        /// enqueuing, so the count stays at 120.
        /// </summary>
        private void UpdatePool(Texture texture)
        {
            if (_thumbnailTexturePool.Count >= THUMBNAIL_POOL_MAX_SIZE)
            {
                Object.Destroy(_thumbnailTexturePool.Dequeue());
            }

            _thumbnailTexturePool.Enqueue(texture);
        }

        public void SetSortType(SortType sortType)
        {
            CurrentSortType = sortType;
            if (CurrentData == null)
            {
                return;
            }

            // Strips header and footer padding from whichever list the grid shows, since only the
            // category view uses it; the filtered list is rebuilt by NotifyDataListChanged below
            // anyway.
            if (sortType != SortType.Category)
            {
                CurrentData.RemoveAll(x => x.Type != CellType.Item);
            }

            // Category has no branch because its order comes from PopulateCategoryList. Name sorts
            // ascending and the rest sort descending, so the newest or most viewed come first;
            // LINQ ordering is stable, so ties keep their previous order.
            switch (sortType)
            {
                case SortType.DateUpdated:
                    _data = _data.OrderByDescending(x => x.JigMetaData.DateUpdated).ToList();
                    break;

                case SortType.DateCreated:
                    _data = _data.OrderByDescending(x => x.JigMetaData.DateCreated).ToList();
                    break;

                case SortType.ViewCount:
                    _data = _data.OrderByDescending(x => x.JigMetaData.Views).ToList();
                    break;

                case SortType.Name:
                    _data = _data.OrderBy(x => x.JigMetaData.ProjectName).ToList();
                    break;
            }

            NotifyDataListChanged();
        }

        public void SetSearchFilter(string value)
        {
            // Lowercased once so RefreshFilteredData compares lowercase with lowercase; a null
            // value throws here.
            _filterString = value.ToLower();
            NotifyDataListChanged();
        }

        /// <summary>
        /// Search text takes priority over grouping: with a query, the result is a flat list of
        /// Item cells in _data order even under Category sort.
        /// </summary>
        private void RefreshFilteredData()
        {
            if (_filteredData != null)
            {
                _filteredData.Clear();
                _filteredData = null;
            }

            if (!string.IsNullOrEmpty(_filterString))
            {
                // A model matches on name, description or any tag containing the query, except
                // tags containing "__". Example: query "bolt" matches a tag "Bolts" but not
                // "bolt__x".
                _filteredData = _data?.Where(x => x.Type == CellType.Item && (x.JigMetaData.ProjectName.ToLower().Contains(_filterString) ||
                                                                              x.JigMetaData.ProjectDescription.ToLower().Contains(_filterString) ||
                                                                              x.JigMetaData.Tags.Any(t => t.ToLower().Contains(_filterString) && !t.Contains("__")))).ToList();
            }
            else
            {
                if (CurrentSortType == SortType.Category)
                {
                    // With no search and Category sort, the grid shows the header/item/footer
                    // layout built from _categories.
                    _filteredData = GetModelsFromCategories(_categories);
                }
            }
        }

        private void NotifyDataListChanged(bool freezeEndEdge = false)
        {
            // Does nothing until the base adapter is initialized.
            if (!IsInitialized)
            {
                return;
            }

            // Must run before ResetItems, which reads the count of the freshly rebuilt
            // CurrentData.
            RefreshFilteredData();
            ResetItems(CurrentData.Count, freezeEndEdge, _keepVelocityOnCountChange);
        }

        private CategoryModel GetOrCreateCategory(string name)
        {
            // Linear search by exact name, so the first category found with a name is reused; new
            // categories are appended in order of first appearance.
            CategoryModel category = _categories.FirstOrDefault(x => x.Name == name);
            if (category == null)
            {
                category = new CategoryModel { Name = name };
                _categories.Add(category);
            }

            return category;
        }

        private void PopulateCategoryList()
        {
            _categories.Clear();

            foreach (JigTileModel data in _data)
            {
                if (data.Type == CellType.Item)
                {
                    // An item belongs only to the first category in its metadata, or to "No
                    // category" when that list is empty.
                    string name = data.JigMetaData.Categories.FirstOrDefault() ?? DEFAULT_CATEGORY_NAME;
                    CategoryModel category = GetOrCreateCategory(name);

                    category.Items.Add(data);
                }
            }

            // Sorting descending on the bool puts true first, so named categories precede the
            // default one and are then alphabetical. Example: No category, Zeta, Alpha becomes
            // Alpha, Zeta, No category.
            _categories = _categories.OrderByDescending(x => x.Name != DEFAULT_CATEGORY_NAME).ThenBy(x => x.Name).ToList();
            _categories.ForEach(x =>
            {
                // Within each category, items are ordered newest-updated first whatever
                // CurrentSortType is.
                x.Items = x.Items?.OrderByDescending(b => b.JigMetaData.DateUpdated).ToList();
            });
        }

        // Iterates on categories and extracts items. Before the actual items, for each category
        // a fake header cell. To each fake header cell assign a type of category
        private List<JigTileModel> GetModelsFromCategories(List<CategoryModel> categories)
        {
            int currentUsedNumCellsPerGroup = _Params.CurrentUsedNumCellsPerGroup;
            ConvertCategoriesToListOfItemModels(currentUsedNumCellsPerGroup, categories, out List<JigTileModel> cells);

            // Recorded so PostRebuildLayoutDueToScrollViewSizeChange can tell when the row width
            // no longer matches this layout.
            _lastKnownNumberOfCellsPerGroup = currentUsedNumCellsPerGroup;
            return cells;
        }

        /// <summary>
        /// Makes every category occupy whole rows, so itemSlotsPerRow must be positive or the
        /// modulo throws. Example with 3 slots and an expanded category of 4 items: 3 headers fill
        /// one row, 4 items follow, and 2 footers pad to 9 cells. A collapsed category adds only
        /// its 3 headers.
        /// </summary>
        private void ConvertCategoriesToListOfItemModels<TCategory, TCell>(int itemSlotsPerRow, List<TCategory> categories, out List<TCell> cells)
            where TCategory : CategoryModel where TCell : ICellModel, new()
        {
            cells = new List<TCell>();

            for (int i = 0; i < categories.Count; i++)
            {
                TCategory category = categories[i];
                int k;

                // before the items of the current category, we add as many fake header cells as are needed to have the header cells appear alone on their row/line
                for (k = 0; k < itemSlotsPerRow; k++)
                {
                    // Every header cell points at its category so the row holder can show its name
                    // and fold state; padding cells carry Id -1.
                    TCell fakeCell = new TCell {ParentCategory = category, Id = -1, Type = CellType.Header};
                    cells.Add(fakeCell);
                }

                if (category.IsExpanded)
                {
                    for (int j = 0; j < category.Count; j++)
                    {
                        // The indexer returns ICellModel, so each item is cast back to the cell
                        // type; for this adapter, that is JigTileModel.
                        cells.Add((TCell)category[j]);
                    }
                }

                // The count is already a multiple of the row width after the previous category, so
                // footers only pad this category's last row.
                while (cells.Count % itemSlotsPerRow != 0)
                {
                    TCell fakeCell = new TCell {ParentCategory = category, Id = -1, Type = CellType.Footer};
                    cells.Add(fakeCell);
                }
            }
        }

        protected override CellGroupViewsHolder<JigTileViewsHolder> GetNewCellGroupViewsHolder()
        {
            return new JigTileGroupViewsHolder();
        }

        public override void Refresh(bool contentPanelEndEdgeStationary = false, bool keepVelocity = false)
        {
            // Keeps the grid's cell count in step with the filtered or categorized list rather
            // than _data.
            _CellsCount = CurrentData.Count;
            base.Refresh(contentPanelEndEdgeStationary, keepVelocity);
        }

        protected override void UpdateViewsHolder(CellGroupViewsHolder<JigTileViewsHolder> newOrRecycled)
        {
            base.UpdateViewsHolder(newOrRecycled);

            // A group is one row, and headers always fill a whole row, so the first cell's type
            // decides whether the row shows a header.
            if (newOrRecycled.NumActiveCells > 0)
            {
                int dataIndex = newOrRecycled.ContainingCellViewsHolders[0].ItemIndex;
                JigTileModel model = CurrentData[dataIndex];

                JigTileGroupViewsHolder newOrRecycledCasted = newOrRecycled as JigTileGroupViewsHolder;
                CategoryModel parentCategory = model.ParentCategory as CategoryModel;

                if (model.Type == CellType.Header)
                {
                    newOrRecycledCasted.ShowHeader(parentCategory.DisplayName);
                    newOrRecycledCasted.SetFoldOutIconOrientation(parentCategory.IsExpanded);
                    // The listener is replaced on each bind; a click flips the expansion flag
                    // stored in PlayerPrefs, then rebuilds the layout so the category's items
                    // appear or disappear.
                    newOrRecycledCasted.SetOnClickFoldoutListener(() =>
                    {
                        parentCategory.IsExpanded = !parentCategory.IsExpanded;
                        newOrRecycledCasted.SetFoldOutIconOrientation(parentCategory.IsExpanded);
                        NotifyDataListChanged();
                    });
                }
                else
                {
                    // Item and footer rows hide the header panel, since holders are recycled
                    // between row kinds.
                    newOrRecycledCasted.HideHeader();
                }
            }

            // Requests the adapter's second visibility pass after the row's content may have
            // changed size.
            ScheduleComputeVisibilityTwinPass();
        }

        protected override void UpdateCellViewsHolder(JigTileViewsHolder newOrRecycled)
        {
            JigTileModel data = CurrentData[newOrRecycled.ItemIndex];
            // Only Item cells get a tile initialised; header and footer cells go straight to
            // UpdateViews, which hides them.
            if (data.Type == CellType.Item)
            {
                newOrRecycled.TileController.Init(data.JigMetaData, data.Thumbnail);
                
                // A thumbnail is fetched once per model and then cached on it, so later binds pass
                // it to Init directly.
                if (data.Thumbnail == null)
                {
                    if (JigSingleton<ServerManager>.Instance.IsOfflineDemo)
                    {
                        // In offline demo mode, the icon comes synchronously from resources by jig
                        // id.
                        data.Thumbnail = FileIOCore.LoadJigIconFromResource(data.JigMetaData.Id);
                        newOrRecycled.TileController.Icon.texture = data.Thumbnail;
                        UpdatePool(data.Thumbnail);
                    }
                    else if(data.JigMetaData.ThumbnailExists())
                    {
                        JigSingleton<ServerManager>.Instance.DownloadJigIcon(data.JigMetaData.Id, data.JigMetaData.ThumbnailURL, texture =>
                        {
                            // Stored on the model first so that later binds of this item reuse it
                            // without downloading again.
                            data.Thumbnail = texture;

                            //newOrRecycled.TileController could be null,
                            // because download can be much slower than scrolling
                            if (newOrRecycled.TileController != null && newOrRecycled.TileController.Icon != null)
                            {
                                newOrRecycled.TileController.Icon.texture = texture;
                            }

                            UpdatePool(texture);
                        });
                    }
                }

                // The remove button needs both delete mode and permission to delete this jig.
                newOrRecycled.TileController.SetRemoveButtonVisible(IsDeleteJigModeActive && data.JigMetaData.DeleteJigAllowed());

                // whether Shared icon will be displayed
                bool sharedIconAcitve =
                    data.JigMetaData.IsSharedWithCurrentTeam() &&
                    CreatePanelController.CurrentPanelType == CreatePanelController.PanelType.TeamJigs &&
                    // show if team-admin only
                    JigSingleton<AccountManager>.Instance.IsTeamAdmin;
                    
                newOrRecycled.TileController.SetSharedIconVisible(sharedIconAcitve);
            }

            // Shows the tile for Item cells and hides padding cells from the layout.
            newOrRecycled.UpdateViews(data);
        }

        protected override void PostRebuildLayoutDueToScrollViewSizeChange()
        {
            base.PostRebuildLayoutDueToScrollViewSizeChange();

            // Since a change in scrollview size (for ex. device rotation), can also trigger a change n the number of cells
            // we check for that and notify
            if (_lastKnownNumberOfCellsPerGroup != _Params.CurrentUsedNumCellsPerGroup)
            {
                NotifyDataListChanged();
                _lastKnownNumberOfCellsPerGroup = _Params.CurrentUsedNumCellsPerGroup;
            }
        }

        protected override void OnBeforeRecycleOrDisableCellViewsHolder(JigTileViewsHolder inRecycleBinOrVisible, int newItemIndex)
        {
            base.OnBeforeRecycleOrDisableCellViewsHolder(inRecycleBinOrVisible, newItemIndex);
            
            // Cancels the pending thumbnail download for the outgoing tile; the key is the URL's
            // file name without extension, e.g. ".../abc123.png" gives "abc123".
            JigSingleton<ServerManager>.Instance.AbortRequest(System.IO.Path.GetFileNameWithoutExtension(inRecycleBinOrVisible.TileController.TargetJigMetaData.ThumbnailURL));
            // Cleared so a recycled tile does not show the previous jig's image before its new one
            // is assigned.
            inRecycleBinOrVisible.TileController.Icon.texture = null;
        }

        public void SetItems(IList<JigMetaData> items, bool resetScroll = true, bool resetSearchFilter = true)
        {
            if (resetSearchFilter)
            {
                // Empty text makes RefreshFilteredData treat the view as unsearched.
                _filterString = string.Empty;
            }

            _data.Clear();
            _categories.Clear();

            // A null list yields an empty grid and null entries are skipped.
            if (items != null)
            {
                foreach (JigMetaData jigMetaData in items)
                {
                    if (jigMetaData != null)
                    {
                        JigTileModel model = new(jigMetaData);
                        _data.Add(model);
                    }
                }
            }

            // Categories must be built from the new _data before SetSortType refreshes, because
            // Category view reads _categories.
            PopulateCategoryList();
            // Reapplying the current sort orders the fresh list and triggers the grid refresh.
            SetSortType(CurrentSortType);

            if (resetScroll && CurrentData.Count > 0)
            {
                // Jumps to the top only when there is something to show.
                ScrollTo(0, 0f, 0f);
            }
        }

        /// <summary>
        /// Does nothing for an unknown id; otherwise destroys the thumbnail and rebuilds categories
        /// so header counts and padding update.
        /// </summary>
        public void RemoveItem(string jigID)
        {
            var model = _data.Find(x => x.JigMetaData?.Id == jigID);
            if (model != null)
            {
                Object.Destroy(model.Thumbnail);
                _data.Remove(model);
                PopulateCategoryList();
                NotifyDataListChanged();
            }
        }

        /// <summary>
        /// Destroys every model's thumbnail and empties all lists; the pool is emptied without
        /// destroying its entries.
        /// </summary>
        public void Clear()
        {
            if (_data != null)
            {
                foreach (JigTileModel jigTileModel in _data)
                {
                    Object.Destroy(jigTileModel.Thumbnail);
                }
                
                _data.Clear();
            }

            if (_filteredData != null)
            {
                _filteredData.Clear();
                _filteredData = null;
            }

            _thumbnailTexturePool?.Clear();
            _categories?.Clear();
            
            NotifyDataListChanged();
        }
    }

    public class CategoryModel : ICategoryModel
    {
        public string Name;
        public int Count => Items.Count;

        /// <summary>
        /// For example, "Tools" with 4 items displays "Tools (4)".
        /// </summary>
        public string DisplayName => $"{Name} ({Count})";

        /// <summary>
        /// For example, "Tools" is stored under the key "ToolsJigCategoryOpen".
        /// </summary>
        private string PlayerPrefName => Name + "JigCategoryOpen";

        public ICellModel this[int index] => Items[index];

        public bool IsExpanded
        {
            get
            {
                // Because && binds tighter than ||, offline demo mode always reports expanded;
                // otherwise the stored default of 1 means a category is open until the user
                // collapses it.
                return JigSingleton<ServerManager>.Instance != null && JigSingleton<ServerManager>.Instance.IsOfflineDemo || PlayerPrefs.GetInt(PlayerPrefName, 1) > 0;
            }
            // Writes even in offline demo mode, where the getter ignores it.
            set => PlayerPrefs.SetInt(PlayerPrefName, value ? 1 : 0);
        }

        public List<JigTileModel> Items = new();
    }

    public class JigTileModel : ICellModel
    {
        public JigMetaData JigMetaData;
        public Texture Thumbnail;

        public ICategoryModel ParentCategory { get; set; }
        public int Id { get; set; }
        public CellType Type { get; set; }

        /// <summary>
        /// Needed by the new() constraint so the layout code can create header and footer cells.
        /// </summary>
        public JigTileModel()
        {
        }

        public JigTileModel(JigMetaData jigMetaData, Texture thumbnail = null)
        {
            JigMetaData = jigMetaData;
            Thumbnail = thumbnail;
        }
    }

    public class JigTileViewsHolder : CellViewsHolder
    {
        public ProjectButton TileController;

        public override void CollectViews()
        {
            base.CollectViews();

            // The tile behaviour sits on the holder's root object.
            TileController = root.GetComponent<ProjectButton>();
        }

        /// <summary>
        /// Padding cells deactivate the tile and set ignoreLayout so they take no space in the
        /// row's layout.
        /// </summary>
        public void UpdateViews(JigTileModel model)
        {
            {
                switch (model.Type)
                {
                    case CellType.Item:
                    {
                        TileController.gameObject.SetActive(true);
                        rootLayoutElement.ignoreLayout = false;
                        break;
                    }

                    case CellType.Footer:
                    case CellType.Header:
                    {
                        TileController.gameObject.SetActive(false);
                        rootLayoutElement.ignoreLayout = true;
                        break;
                    }
                }
            }
        }
    }

    public class JigTileGroupViewsHolder : CellGroupViewsHolder<JigTileViewsHolder>
    {
        public ContentSizeFitter ContentSizeFitterComponent; // has to be public, used in HomePanelController.cs
        private const string HEADER_PANEL_TAG = "HeaderPanel";
        private const string HEADER_FIT_PANEL_TAG = "HeaderPanelFit";
        private const string HEADER_LABEL_TAG = "HeaderLabel";
        private const string HEADER_IMAGE_TAG = "HeaderImage";

        private Transform _headerPanel;
        private TextMeshProUGUI _headerLabel;
        private SVGImage _headerImage;
        private Button _foldOutButton;

        public override void CollectViews()
        {
            base.CollectViews();

            // Added at collection time so the row's height follows its preferred size, letting
            // header rows be taller than plain item rows.
            ContentSizeFitterComponent = root.gameObject.AddComponent<ContentSizeFitter>();
            ContentSizeFitterComponent.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            ContentSizeFitterComponent.enabled = true;

            // Expects HeaderPanel/HeaderPanelFit holding HeaderLabel and HeaderImage, with the
            // fold button on HeaderPanelFit itself.
            root.GetComponentAtPath(HEADER_PANEL_TAG, out _headerPanel);
            _headerPanel.GetComponentAtPath(HEADER_FIT_PANEL_TAG + "/" + HEADER_LABEL_TAG, out _headerLabel);
            _headerPanel.GetComponentAtPath(HEADER_FIT_PANEL_TAG + "/" + HEADER_IMAGE_TAG, out _headerImage);
            _headerPanel.GetComponentAtPath(HEADER_FIT_PANEL_TAG, out _foldOutButton);
        }

        public void ShowHeader(string text)
        {
            _headerPanel.gameObject.SetActive(true);
            _headerLabel.text = text;
        }

        public void HideHeader()
        {
            _headerPanel.gameObject.SetActive(false);
        }

        public void SetOnClickFoldoutListener(System.Action action)
        {
            // Removing first stops toggles from stacking when a recycled holder is bound again.
            _foldOutButton.onClick.RemoveAllListeners();
            if (action != null)
            {
                _foldOutButton.onClick.AddListener(() =>
                {
                    action();
                });
            }
        }

        public void SetFoldOutIconOrientation(bool isExpanded)
        {
            // The icon points down (0 degrees) when expanded and is rotated 90 degrees about z
            // when collapsed.
            _headerImage.rectTransform.localRotation = Quaternion.Euler(0, 0, isExpanded ? 0 : 90);
        }
    }
}
