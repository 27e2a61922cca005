/*
 * Builds and manages a scrollable list of jig tiles, either placed directly in a container or
 * grouped into category panels. CreateTile registers each tile in _tileDictionary by jig id, and
 * GetOrCreateCategoryPanel registers each category in _categoryDictionary by its raw name; both
 * return the existing entry on a repeat key. On non-desktop devices, tile cell sizes are computed
 * one frame late by CRWaitAndSetJigTilesSize. If the panel is inactive at that point, the resize
 * waits until OnEnable. Search input hides non-matching tiles and then refreshes each category's
 * title with its count of visible tiles, while delete mode toggles remove buttons and ends on any
 * click outside the scroll view.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class JigListPanelController : UIPanel
    {
        public enum State { Empty, Populating, Populated }
        
        /// <summary>
        /// Cell height is width times this ratio, so a cell 200 wide comes out about 150.7 tall.
        /// </summary>
        [SerializeField] protected float _tileRatio = 0.7535f;

        [Header("Components")]
        [SerializeField] protected GridLayoutGroup _tilesContainerGridLayoutGroup;
        [SerializeField] protected GameObject _jigTilePrefab;
        [SerializeField] protected GameObject _jigTilesContainer;
        [SerializeField] protected GameObject _categoryPrefab;
        [SerializeField] protected RectTransform _scrollViewRect;

        /// <summary>
        /// True while remove buttons are shown; Enter and Exit check it so each only acts on a real
        /// change of mode.
        /// </summary>
        private bool _isRemovingJigs;

        [SerializeField] protected TMP_InputField _searchInputField;
        [SerializeField] protected Button _clearSearchButton;
        
        [Header("Settings")]
        [SerializeField] protected string[] _excludedJigsId;

        public State CurrentState { get; protected set; }

        /// <summary>
        /// Keyed by the raw category name, not the spaced display name, so one panel exists per raw
        /// name.
        /// </summary>
        protected readonly Dictionary<string, JigCategoryPanelController> _categoryDictionary
            = new Dictionary<string, JigCategoryPanelController>();
        
        /// <summary>
        /// Keyed by jig id; holds every tile whether it sits in the container or in a category
        /// panel.
        /// </summary>
        protected readonly Dictionary<string, ProjectButton> _tileDictionary = new Dictionary<string, ProjectButton>();

        /// <summary>
        /// Holds the last tile that matched a search.
        /// </summary>
        protected GameObject _currentTile;
        protected Coroutine _populateListCoroutine;
        /// <summary>
        /// Set when a resize is requested while the panel is inactive, and consumed by OnEnable.
        /// </summary>
        protected bool _shouldSetJigTilesSize;

        /// <summary>
        ///     Setup initial state.  Some sizing needs to happen in this step and the other sizing needs
        ///     to happen after a frame has elapsed..
        /// </summary>
        protected override void Start()
        {
            base.Start();
            _isVisible = true;
            
            // initial resize
            if (JigSingleton<GameManager>.Instance.IsDesktop)
            {
                // On desktop the grids wrap freely by width, and SetJigTilesSize returns early
                // there, so no cell sizes are computed.
                var categoryControllers = GetComponentsInChildren<JigCategoryPanelController>(true);
                if (categoryControllers != null && categoryControllers.Length > 0)
                {
                    foreach (var controller in categoryControllers)
                    {
                        controller.ContentLayoutGroup.constraint = GridLayoutGroup.Constraint.Flexible;   // base actually calls this in start, so we need to override it after its done
                    }
                }

                if (_tilesContainerGridLayoutGroup != null)
                {
                    _tilesContainerGridLayoutGroup.constraint = GridLayoutGroup.Constraint.Flexible;   // base actually calls this in start, so we need to override it after its done
                }
            }
            else
            {
                // secondary resize
                StartCoroutine(CRWaitAndSetJigTilesSize());
            }
        }

        protected virtual void Update()
        {
            // check if we need to disable remove buttons
            if (Input.GetMouseButtonDown(0))
            {
                // Clicks inside the scroll view keep delete mode on; a click anywhere else turns
                // it off.
                if (!RectTransformUtility.RectangleContainsScreenPoint(_scrollViewRect, Input.mousePosition))
                {
                    ExitDeleteJigMode();
                }
            }
        }

        /// <summary>
        ///     Does the calculations to resize the jig panel and its category panels. Must be called after a frame.
        /// </summary>
        public void RecalculatePanelSize()
        {
            // Stretching happens even when inactive; only the cell sizing, which needs a
            // coroutine, is deferred.
            UIController.StretchRightOf(Rect, UIController.HomePanelController.HomeBarPanelController.WidthWithOffset);
            if (!gameObject.activeInHierarchy)
            {
                // Unity cannot start a coroutine on an inactive GameObject, so the request is
                // saved for OnEnable.
                _shouldSetJigTilesSize = true;
                return;
            }
            StartCoroutine(CRWaitAndSetJigTilesSize());
        }
        
        public void JigSelected(string jigId, bool viewOnly = false, bool useLocalBackup = false)
        {
            // Both server flags are reset and pending icon downloads are aborted before the load
            // starts, with index 0 and the "HeroPanel" source tag.
            JigSingleton<ServerManager>.Instance.SaveJigsToDevice = false;
            JigSingleton<ServerManager>.Instance.DownloadOnly = false;
            JigSingleton<ServerManager>.Instance.AbortAllIconRequests();
            JigSingleton<GameManager>.Instance.TryLoadJig(jigId, 0, useLocalBackup, viewOnly, "HeroPanel");
        }
        
        /// <summary>
        ///     Retrieve the category panel that has the given name from the dictionary. If it
        ///     does not exist, create the category and return it.
        /// </summary>
        /// <param name="name">The name of the category panel.</param>
        /// <returns>The fetched or instantiated category panel for the given name.</returns>
        public JigCategoryPanelController GetOrCreateCategoryPanel(string name)
        {
            JigCategoryPanelController catPanel;
            if (!_categoryDictionary.Keys.Contains(name))
            {
                // Instantiating under the container appends the panel as the last child; moving it
                // back one index keeps the previous last child at the end.
                catPanel = Instantiate(_categoryPrefab, _jigTilesContainer.transform).GetComponent<JigCategoryPanelController>();
                catPanel.transform.SetSiblingIndex(catPanel.transform.GetSiblingIndex() - 1);
                catPanel.name = name;
                // The count starts at 0 here; RefreshCategoryDisplayNames later sets the real
                // count of visible tiles.
                catPanel.SetCategoryName(ConvertNameToDisplayName(name), 0);
                if (JigSingleton<GameManager>.Instance.IsDesktop)
                {
                    catPanel.ContentLayoutGroup.constraint = GridLayoutGroup.Constraint.Flexible;
                }
                _categoryDictionary.Add(name, catPanel);
            }
            else
            {
                catPanel = _categoryDictionary[name];
            }

            return catPanel;
        }
        
        /// <summary>
        ///     Create a tile and assign it to the given folder (if not null) and return it.
        /// </summary>
        public ProjectButton CreateTile(JigMetaData jigMetaData, JigCategoryPanelController categoryPanel, int siblingIndexShift = 0)
        {
            ProjectButton newProjectButton;

            // A repeat id returns the existing tile without re-initializing or moving it, and
            // ignores categoryPanel and siblingIndexShift.
            if (_tileDictionary.ContainsKey(jigMetaData.Id))
            {
                return _tileDictionary[jigMetaData.Id];
            }
            
            if (categoryPanel == null)
            {
                newProjectButton = Instantiate(_jigTilePrefab, _jigTilesContainer.transform)
                    .GetComponent<ProjectButton>();
                // The new tile is the last child, so a shift of 0 leaves it there; with 5 children
                // and a shift of 2, it moves to index 2.
                newProjectButton.transform.SetSiblingIndex(_jigTilesContainer.transform.childCount - 1 - siblingIndexShift);
            }
            else
            {
                newProjectButton = Instantiate(_jigTilePrefab, categoryPanel.ContentLayoutGroup.transform)
                    .GetComponent<ProjectButton>();
                newProjectButton.transform.SetSiblingIndex(categoryPanel.ContentLayoutGroup.transform.childCount - 1 - siblingIndexShift);
            }

            newProjectButton.Init(jigMetaData);
            if (JigSingleton<ServerManager>.Instance.IsOfflineDemo)
            {
                // Offline demo icons come from bundled resources by id; otherwise the icon is
                // downloaded from the thumbnail URL.
                newProjectButton.Icon.texture = FileIOCore.LoadJigIconFromResource(jigMetaData.Id);
            }
            else
            {
                // only download when we don't have a placeholder image set. Up to Gallery+ only.
                if (!jigMetaData.ThumbnailURL.Contains("placeholder"))
                {
                    // The callback sets the texture on this tile once the download finishes.
                    JigSingleton<ServerManager>.Instance.DownloadJigIcon(jigMetaData.Id, jigMetaData.ThumbnailURL,
                        texture => { newProjectButton.Icon.texture = texture; });
                }
            }
            _tileDictionary.Add(jigMetaData.Id, newProjectButton);
            return newProjectButton;
        }
        
        public void ClearTileListImmediate()
        {
            // Destroys every tile, including those inside category panels; the category panels
            // stay in _categoryDictionary. Unity's Destroy takes effect at the end of the frame.
            foreach (var key in _tileDictionary.Keys)
            {
                Destroy(_tileDictionary[key].gameObject);
            }
            _tileDictionary.Clear();
            CurrentState = State.Empty;
            
            // This is here to unload large sample logo images
            JigUtilities.UnloadUnusedAssets();
        }
        
        /// <summary>
        /// Does the same work as ClearTileListImmediate, but yields one frame so a caller awaiting
        /// it resumes after the destroyed tiles are gone.
        /// </summary>
        public IEnumerator ClearTileList()
        {
            foreach (var key in _tileDictionary.Keys)
            {
                Destroy(_tileDictionary[key].gameObject);
            }
            _tileDictionary.Clear();
            
            // This is here to unload large sample logo images
            JigUtilities.UnloadUnusedAssets();
            
            CurrentState = State.Empty;
            
            yield return null;
        }

        /// <summary>
        ///     Cancel the PopulateList coroutine if it is running.
        /// </summary>
        public void CancelPopulateList()
        {
            // Only the stored coroutine handle is stopped; a null handle does nothing.
            if (_populateListCoroutine != null)
            {
                StopCoroutine(_populateListCoroutine);
            }
        }

        private IEnumerator CRWaitAndSetJigTilesSize()
        {
            // Waiting for the end of the frame lets the layout settle the container's rect width
            // before it is read.
            yield return new WaitForEndOfFrame();
            SetJigTilesSize();
        }
        
        protected virtual void SetJigTilesSize()
        {
            if (JigSingleton<GameManager>.Instance.IsDesktop)
            {
                return;
            }
            // This only works because we're using a left anchor and pivot
            if (_tilesContainerGridLayoutGroup != null)
            {
                // Width is what remains after padding and gaps, split across columns. For example,
                // width 1000, padding 20 and 20, spacing 10 and 3 columns give (1000-40-20)/3 ≈
                // 313.3, and a height of about 236.1.
                var w = (_jigTilesContainer.GetComponent<RectTransform>().rect.width - _tilesContainerGridLayoutGroup.padding.left - _tilesContainerGridLayoutGroup.padding.right - _tilesContainerGridLayoutGroup.spacing.x * (_tilesContainerGridLayoutGroup.constraintCount - 1)) / _tilesContainerGridLayoutGroup.constraintCount;
                _tilesContainerGridLayoutGroup.cellSize = new Vector2(w, w * _tileRatio);
            }

            var categoryControllers = GetComponentsInChildren<JigCategoryPanelController>(true);
            if (categoryControllers != null && categoryControllers.Length > 0)
            {
                // Every category grid uses the first category's padding, spacing and column count,
                // measured against the container width rather than each category's own width.
                var w = (_jigTilesContainer.GetComponent<RectTransform>().rect.width - categoryControllers[0].ContentLayoutGroup.padding.left - categoryControllers[0].ContentLayoutGroup.padding.right - categoryControllers[0].ContentLayoutGroup.spacing.x * (categoryControllers[0].ContentLayoutGroup.constraintCount - 1)) / categoryControllers[0].ContentLayoutGroup.constraintCount;
                foreach (var controller in categoryControllers)
                {
                    controller.ContentLayoutGroup.cellSize = new Vector2(w, w * _tileRatio);
                }
            }
        }

        public void ToggleDeleteJigMode()
        {
            if (_isRemovingJigs)
            {
                ExitDeleteJigMode();
                return;
            }
            EnterDeleteJigMode();
        }
        
        public void EnterDeleteJigMode()
        {
            if (!_isRemovingJigs)
            {
                // Pull all jigs then run through list and set their remove buttons as active
                var jigTiles = _jigTilesContainer.GetComponentsInChildren<ProjectButton>();
                for (var i = 0; i < jigTiles.Length; i++)
                {
                    // Only tiles whose metadata allows deletion get a remove button.
                    if (jigTiles[i] != null && jigTiles[i].TargetJigMetaData.DeleteJigAllowed())
                    {
                        jigTiles[i].SetRemoveButtonVisible(true);
                    }
                }
                _isRemovingJigs = true;
                OnDeleteJigModeChanged(true);
            }
        }
        
        public void ExitDeleteJigMode()
        {
            if (_isRemovingJigs)
            {
                // Remove buttons are hidden on every tile, whether or not deletion was allowed.
                var jigs = _jigTilesContainer.GetComponentsInChildren<ProjectButton>();
                foreach (var t in jigs)
                {
                    t.SetRemoveButtonVisible(false);
                }
                _isRemovingJigs = false;
                OnDeleteJigModeChanged(false);
            }
        }

        /// <summary>
        /// Called after each real change of delete mode; empty here so subclasses can react.
        /// </summary>
        protected virtual void OnDeleteJigModeChanged(bool isOn)
        {
        }

        public virtual void OnSearchInputFieldValueChanged(string searchString)
        {
            // Matching is a case-insensitive substring test, so an empty search matches and shows
            // every tile.
            var lowerString = searchString.ToLower();

            foreach (var tile in _tileDictionary.Values)
            {
                if (tile.TargetJigMetaData.ProjectName.ToLower().Contains(lowerString)
                    || tile.TargetJigMetaData.ProjectDescription.ToLower().Contains(lowerString)
                    || tile.Tags.Any(t => t.ToLower().Contains(lowerString) && !t.Contains("__")))
                {
                    _currentTile = tile.gameObject;
                    if (!_currentTile.activeInHierarchy)
                    {
                        _currentTile.SetActive(true);
                    }
                }
                else
                {
                    tile.gameObject.SetActive(false);
                }
            }

            if (_categoryDictionary != null && _categoryDictionary.Count > 0)
            {
                // Titles are refreshed after visibility changes, so the counts include only tiles
                // left active.
                RefreshCategoryDisplayNames();
                foreach (var category in _categoryDictionary.Values)
                {
                    // Each category re-lays itself out through its own coroutine.
                    StartCoroutine(category.CRWaitAndSetPanel());
                }
            }

            // The clear button appears only while the search text is non-empty.
            _clearSearchButton.gameObject.SetActive(searchString != string.Empty);
        }

        public void OnClearSearchButtonClicked()
        {
            _searchInputField.text = string.Empty;
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            // if jigs were refreshed this frame, we have to wait until the panel is active to set the jigtile size.  This resets that call.
            if (_shouldSetJigTilesSize)
            {
                // The flag is cleared first, so one deferred request causes one resize.
                _shouldSetJigTilesSize = false;
                StartCoroutine(CRWaitAndSetJigTilesSize());
            }
        }

        protected override void OnDisable()
        {
            base.OnDisable();

            // Hack so that, if re-entering through anchors, tile list becomes hidden in cached builds
            if (JigSingleton<UIController>.Instance != null && JigSingleton<UIController>.Instance.MainCanvasController.HeroPanelController.isActiveAndEnabled)
            {
                JigSingleton<UIController>.Instance.MainCanvasController.HeroPanelController.Hide(false);
            }
        }

        #region Helpers
        private string ConvertNameToDisplayName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }

            var firstChar = name.First();
            // The first letter is capitalized, then spaces are inserted before a capital that
            // starts a word and after a lowercase letter followed by a non-lowercase one. For
            // example, "myCategoryName" becomes "My Category Name", "JSONData" becomes "JSON
            // Data", and "level2" becomes "Level 2".
            return Regex.Replace(Regex.Replace(firstChar.ToString().ToUpper() + name.Substring(1), @"(\P{Ll})(\P{Ll}\p{Ll})", "$1 $2"), @"(\p{Ll})(\P{Ll})", "$1 $2");
        }

        protected void RefreshCategoryDisplayNames()
        {
            if (_categoryDictionary == null || _categoryDictionary.Count == 0)
            {
                return;
            }

            foreach (var dictionaryItem in _categoryDictionary)
            {
                // Skips entries whose panel is null or has been destroyed, since Unity's equality
                // check treats a destroyed object as null.
                if (dictionaryItem.Value == null)
                {
                    continue;
                }

                dictionaryItem.Value.SetCategoryName(ConvertNameToDisplayName(dictionaryItem.Key),
                    GetDisplayedJigCount(dictionaryItem.Value));
            }
        }

        private int GetDisplayedJigCount(JigCategoryPanelController categoryPanel)
        {
            if (categoryPanel.ContentLayoutGroup == null)
            {
                return 0;
            }

            // Passing false leaves out inactive tiles, so tiles hidden by search are not counted.
            return categoryPanel.ContentLayoutGroup.GetComponentsInChildren<ProjectButton>(false).Length;
        }
        #endregion
    }
}
