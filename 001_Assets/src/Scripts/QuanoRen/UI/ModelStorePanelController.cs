using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Best.HTTP;
using Boomlagoon.JSON;
using DG.Tweening;
using QuanoRen.Analytics;
using QuanoRen.Core;
using QuanoRen.Core.FileImport;
using QuanoRen.Core.Helpers;
using QuanoRen.Library;
using QuanoRen.UIToolkit;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace QuanoRen.UI
{
    public class ModelStorePanelController : UIPanel, IStylableUI
    {
        /// <summary>
        /// Cache for the tenant library: the last built model list plus the category and keyword it
        /// was loaded with. It is replaced by a fresh instance on every tenant download reply and
        /// by ClearModelList, so only the latest tenant result is kept.
        /// </summary>
        private CachedModelList _cachedTenantModels = new CachedModelList();

        /// <summary>
        /// Cache for the public library; MakeModelList clears and refills its Models list in place
        /// rather than replacing the cache object.
        /// </summary>
        private CachedModelList _cachedPublicModels = new CachedModelList();

        /// <summary>
        /// Set near the start of every LoadModelLibrary, right after RefreshCategoryListUI has
        /// compared the old value with the requested library.
        /// </summary>
        public LibraryTypes CurrentLibrary { get; private set; }

        /// <summary>
        /// Holds only active categories as received from the server; stays null until the first
        /// public category reply, and becomes an empty instance if that reply is null.
        /// </summary>
        public ModelCategories PublicLibraryCategoryList { get; private set; }
        /// <summary>
        /// Distinct public category ids rebuilt by PopulateCategoryPanel; LoadModelLibrary passes
        /// this same list instance as the request set when loading all public categories or
        /// searching.
        /// </summary>
        private List<int> _publicCategoryList;

        /// <summary>
        /// Tenant counterpart of PublicLibraryCategoryList, filled by OnModelCategoryListRetrieved.
        /// </summary>
        public ModelCategories TenantLibraryCategoryList { get; private set; }
        /// <summary>
        /// Distinct tenant category ids rebuilt by PopulateCategoryPanel; unlike the public list it
        /// is never used as a request set.
        /// </summary>
        private List<int> _tenantCategoryList;

        [SerializeField]
        private GameObject _categoryPanel;
        /// <summary>
        /// In-flight category requests; each is aborted before a replacement is issued and set to
        /// null when its reply arrives.
        /// </summary>
        private HTTPRequest _publicCategoriesRequest;
        private HTTPRequest _tenantCategoriesRequest;

        [SerializeField]
        private FloatingButton _importCADButton;

        [SerializeField]
        private SwitchButton _publicModelsButton;

        [SerializeField]
        private SwitchButton _teamModelsButton;

        [SerializeField]
        private TextMeshProUGUI _importRestrictionLabel;

        [SerializeField]
        private TMP_InputField _searchInputField;

        [SerializeField]
        private Button _clearSearchButton;

        [SerializeField]
        private CategoryPanelController _categoryPanelController;

        [SerializeField]
        private ScrollGridAdapter _scrollGrid;

        [SerializeField]
        private Button _offlineStatusButton;

        [SerializeField]
        private TextMeshProUGUI _statusLabel;

        [SerializeField]
        private Image _statusLoadingImage;

        [SerializeField]
        [TextArea]
        private string _retrievingText;

        [SerializeField]
        [TextArea]
        private string _errorText;

        /// <summary>
        /// Threshold in megabytes; SelectModel multiplies it by 1024 * 1024, so 100 means files
        /// larger than 104,857,600 bytes.
        /// </summary>
        private int _largeFileWarningSize = 100;

        /// <summary>
        /// Rich-text message whose link tag points at the dashboard URL constant; shown to Pro
        /// accounts before importing a file above the size threshold.
        /// </summary>
        private string _largeFileWarning = $"Your file is quite large, it might take several minutes to process.\n\nWe suggest uploading files via your <link=\"{WebUrls.DASHBOARD_URL}\">web dashboard</link> instead. Once processed, your files will be available right here in the app.";

        /// <summary>
        /// Keyword of the most recent load; SetTenantLibraryCompleteUI checks it to decide on
        /// onboarding, and the completion callbacks store it in the cache parameters.
        /// </summary>
        [Space]
        [Header("Search system")]
        [SerializeField]
        private string _keywordSearchFilter = "";

        /// <summary>
        /// Each keystroke restarts this wait, so the search runs only once typing has paused for
        /// this many seconds.
        /// </summary>
        [Tooltip("The delay for how long we wait until the user stops typing before we trigger the endpoint request.")]
        [SerializeField]
        private float _debounceDelay = 0.5f;

        /// <summary>
        /// The list the grid and the id lookups read. It is the same object as one cache's Models
        /// list rather than a copy, so clearing or refilling that cache list changes what this
        /// field shows.
        /// </summary>
        private List<LibraryEntry<LibraryModel>> _activeModelList;

        /// <summary>
        /// Handle kept so CancelPopulateModelList can stop a population that has not run yet.
        /// </summary>
        private Coroutine _populateModelListCoroutine;

        /// <summary>
        /// Set by OnExitingWorkspace and reset in Show; FinishHiding uses it to choose between
        /// dropping the caches and only stopping population.
        /// </summary>
        private bool _leavingWorkspace;

        [SerializeField]
        private RectTransform _mainPanelRect;

        [SerializeField]
        private GameObject _modelPanel;

        [SerializeField]
        private Image _headerShadowImage;

        [SerializeField]
        private Image _categoriesShadowImage;

        [SerializeField]
        private Image[] _primaryLineImages;

        [Header("Onboarding Panel")]
        [SerializeField]
        private GameObject _onboardingPanel;

        [SerializeField]
        private Image _onboardingFooterImage;

        [SerializeField]
        private SVGImporter.SVGImage _onboardingLabelBackgroundImage;

        [SerializeField]
        private SVGImporter.SVGImage _learnMoreButtonImage;

        /// <summary>
        /// Space-separated list of uppercase, dot-prefixed extensions, rebuilt in OnTenantDataRead.
        /// </summary>
        private string _allowedFormatsDescription;

        /// <summary>
        /// True when the active list has at least one entry; false for null or empty.
        /// </summary>
        public bool ModelListFilled => !(_activeModelList.IsNullOrEmpty());

        /// <summary>
        /// Last media popup used for an import error; hidden without transition before another
        /// error popup is configured.
        /// </summary>
        private PopupMediaPanel _errorPopup;

        /// <summary>
        /// Non-null while a model library download is in flight; the download handlers and
        /// AbortGettingLibrary reset it to null.
        /// </summary>
        private HTTPRequest _modelLibraryRequest;

        private bool IsAlreadyRequestingLibrary => _modelLibraryRequest != null;

        /// <summary>
        /// Handle of the pending debounced search, stopped and replaced on each input change.
        /// </summary>
        private Coroutine _debounceCoroutine;

        /// <summary>
        /// Bottom anchor for the category scroll view in the public library; the tenant value
        /// leaves room for the manage-library link shown only there.
        /// </summary>
        [SerializeField]
        private float _publicCategoryScrollViewBottomAnchor = 0f;

        [Space]
        [Header("Manage library link")]
        [SerializeField]
        private float _tenantCategoryScrollViewBottomAnchor = 110f;

        [SerializeField]
        private TextMeshProUGUI _manageTenantLibraryLink;

        public RectTransform MainPanelRect => _mainPanelRect;

        /// <summary>
        /// Allocates the working lists before any load can run and replaces the background button
        /// listeners so a click only hides the panel.
        /// </summary>
        public override void Awake()
        {
            base.Awake();

            _activeModelList = new List<LibraryEntry<LibraryModel>>();
            _publicCategoryList = new List<int>();
            _tenantCategoryList = new List<int>();
            _backgroundButton.onClick.RemoveAllListeners();
            _backgroundButton.onClick.AddListener(Hide);
        }

        protected override void Start()
        {
            base.Start();

            // In offline demo mode the category panel starts hidden.
            if (JigSingleton<ServerManager>.Instance.IsOfflineDemo)
                _categoryPanel.SetActive(false);

            // Parks the panel fully off-screen to the left by its own width, the same closed
            // position that Hide uses.
            _mainPanelRect.anchoredPosition = new Vector2(-_mainPanelRect.rect.width, _mainPanelRect.anchoredPosition.y);
            
            // The default public category is a shared static: 2 on the staging environment, 0
            // otherwise; Initialize and OnExitingWorkspace rely on the value set here.
            ModelCategories.DEFAULT_CATEGORY_INDEX = ServerIOCore.CurrentEnvironment == ServerEnvironment.Staging ? 2 : 0;
            _categoryPanelController.SetCurrentCategoryIndex(LibraryTypes.PublicLibrary, ModelCategories.DEFAULT_CATEGORY_INDEX);
            // Tenant selection always starts at category 0.
            _categoryPanelController.SetCurrentCategoryIndex(LibraryTypes.TenantLibrary, 0);
        }

        /// <summary>
        /// Maps a library to its category list; unlisted enum values fall back to public. Returns
        /// null until that library's first category reply arrives.
        /// </summary>
        public ModelCategories GetLibraryCategoryList(LibraryTypes libraryType) =>
            libraryType switch
            {
                LibraryTypes.PublicLibrary => PublicLibraryCategoryList,
                LibraryTypes.TenantLibrary => TenantLibraryCategoryList,
                _ => PublicLibraryCategoryList
            };

        /// <summary>
        /// Reads the selected category from the category panel controller; returns -1 when that
        /// controller reference is missing.
        /// </summary>
        public int GetCurrentCategoryIndex(LibraryTypes libraryType)
        {
            if (!_categoryPanelController)
                return -1;
            
            return libraryType switch
            {
                LibraryTypes.PublicLibrary => _categoryPanelController.CurrentPublicCategoryIndex,
                LibraryTypes.TenantLibrary => _categoryPanelController.CurrentTenantCategoryIndex,
                _ => _categoryPanelController.CurrentPublicCategoryIndex
            };
        }
        protected override void SetForDevice(DeviceCategory deviceCategory)
        {
            base.SetForDevice(deviceCategory);
            // The onboarding footer is shown only for the Mobile and Desktop device categories.
            _onboardingFooterImage.gameObject.SetActive(deviceCategory == DeviceCategory.Mobile || deviceCategory == DeviceCategory.Desktop);
        }

        public LibraryEntry<LibraryModel> GetLibraryModelEntry(int modelId)
        {
            // Returns the first entry with that id, or null when none matches.
            return _activeModelList.FirstOrDefault(m => m.Id == modelId);
        }

        public override void Hide()
        {
            // The parameterless hide always animates.
            Hide(true);
        }

        public void Hide(bool doTransition, Action callback = null)
        {
            // Marked hidden first so the animation callback can detect whether the panel was made
            // visible again meanwhile.
            _isVisible = false;

            // Stops any running show or hide tween on the panel and background so two slides
            // cannot run against each other.
            DOTween.Kill(MainPanelRect);
            DOTween.Kill(_backgroundButton.image);

            if (doTransition)
            {
                // Slides left by the panel width over 0.3 s; if _isVisible is true again when the
                // slide ends, FinishHiding is skipped.
                MainPanelRect.DOAnchorPosX(-MainPanelRect.rect.width, 0.3f)
                    .OnComplete(() =>
                    {
                        if (_isVisible) return;

                        FinishHiding(callback);
                    });

                if (_backgroundButton != null)
                {
                    // The background fades to transparent and is deactivated only once the fade
                    // completes.
                    _backgroundButton.image.DOFade(0, 0.3f).OnComplete(() => _backgroundButton.gameObject.SetActive(false));
                }
            }
            else
            {
                // Instant path: same end state as the animated one, applied immediately.
                MainPanelRect.anchoredPosition = new Vector2(-MainPanelRect.rect.width, MainPanelRect.anchoredPosition.y);
                if (_backgroundButton != null)
                {
                    _backgroundButton.image.color = _backgroundButton.image.color.DuplicateWithAlpha(0);
                    _backgroundButton.gameObject.SetActive(false);
                }

                FinishHiding(callback);
            }
        }

        /// <summary>
        /// When leaving the workspace the grid and both caches are dropped; otherwise only pending
        /// population stops, so the cached lists survive for the next opening. The base hide and
        /// the callback run after that cleanup.
        /// </summary>
        private void FinishHiding(Action callback)
        {
            if (_leavingWorkspace)
            {
                ClearModelList();
            }
            else
            {
                CancelPopulateModelList();
            }

            base.Hide();

            callback?.Invoke();
        }

        public override void Show()
        {
            // The parameterless show passes no completion callback.
            Show(null);
        }

        public void Show(Action callback)
        {
            base.Show();

            // Raises the opened event before the slide starts.
            EventManager.TriggerEvent(Events.ModelStorePanelOpened, null, null);

            DOTween.Kill(MainPanelRect);
            // Slides in to the navigation bar width; after the slide, outside a tutorial, the
            // first opening is recorded in PlayerPrefs.
            MainPanelRect.DOAnchorPosX(JigSingleton<UIController>.Instance.MainCanvasController.NavigationBar.WidthWithOffset, 0.3f).OnComplete(() =>
            {
                if (!JigSingleton<UIController>.Instance.TutoController.IsTutorial &&
                    PlayerPrefs.GetInt("modelStorePanelOpened", 0) == 0)
                {
                    PlayerPrefs.SetInt("modelStorePanelOpened", 1);
                }

                callback?.Invoke();
            });

            // Clears the exit flag so a later plain hide keeps the caches.
            _leavingWorkspace = false;
            _importCADButton.Show();

            // Both category lists are requested again on every opening, aborting earlier requests
            // so that only the new replies are waited on.
            _publicCategoriesRequest?.Abort();
            _publicCategoriesRequest = JigSingleton<ServerManager>.Instance.DownloadModelCategoryList(LibraryTypes.PublicLibrary, OnModelCategoryListRetrieved);
            _tenantCategoriesRequest?.Abort();
            _tenantCategoriesRequest = JigSingleton<ServerManager>.Instance.DownloadModelCategoryList(LibraryTypes.TenantLibrary, OnModelCategoryListRetrieved);
        }

        /// <summary>
        /// Checks tenant storage first; with space left it starts the import flow, otherwise it
        /// shows the storage popup with the used and total amounts.
        /// </summary>
        public void StartCADImport(Action<bool> callback = null)
        {
            JigSingleton<AccountManager>.Instance.ValidateStorageHasSpace((result, amountUsed, totalStorage) =>
            {
                if (result)
                {
                    OnImportModelButtonClicked();
                    return;
                }

                PopupErrorHelper.CreateTenantStorageErrorPopup(amountUsed, totalStorage, 0);
            });
        }

        /// <summary>
        /// After a successful storage check, shows the panel and loads the requested library with
        /// an empty keyword, using category 2 for public and 0 for tenant.
        /// </summary>
        public void OpenModelLibrary(LibraryTypes startScreen, Action<bool> callback = null)
        {
            JigSingleton<AccountManager>.Instance.ValidateStorageHasSpace((result, amountUsed, totalStorage) =>
            {
                if (result)
                {
                    Show();
                    LoadModelLibrary(startScreen, startScreen == LibraryTypes.PublicLibrary ? 2 : 0, "");
                }
                else
                    PopupErrorHelper.CreateTenantStorageErrorPopup(amountUsed, totalStorage, 0);
            });
        }

        /// <summary>
        /// Tutorial sessions and accounts without tenant access get the public library at the
        /// default category; other accounts get the tenant library at category 0.
        /// </summary>
        private void Initialize()
        {
            var type = JigSingleton<UIController>.Instance.TutoController.IsTutorial ||
                       !JigSingleton<AccountManager>.Instance.ViewTenantLibraryAllowed ? LibraryTypes.PublicLibrary : LibraryTypes.TenantLibrary;
            LoadModelLibrary(type, type == LibraryTypes.PublicLibrary ? ModelCategories.DEFAULT_CATEGORY_INDEX : 0, "");
        }

        public string GetModelName(int modelId)
        {
            // Reads the display name of the first entry with the given id.
            return _activeModelList.FirstOrDefault(x => x.Id == modelId).DisplayName;
        }

        public LibraryEntry<LibraryModel> GetModel(int modelId)
        {
            return _activeModelList.FirstOrDefault(x => x.Id == modelId);
        }

        /// <summary>
        /// Replaces the whole grid with a single entry looked up by id.
        /// </summary>
        public void DisplayModelTileOnGrid(int modelId)
        {
            _scrollGrid.SetItems(new List<LibraryEntry<LibraryModel>> { GetModel(modelId) });
        }

        /// <summary>
        /// Points the active list at that library's cached list, so the grid can show cached
        /// content while a request runs.
        /// </summary>
        private void SetActiveModelList(LibraryTypes type)
        {
            _activeModelList = type == LibraryTypes.PublicLibrary ? _cachedPublicModels.Models : _cachedTenantModels.Models;
        }

        public void RefreshCategoryListUI(LibraryTypes currentType, LibraryTypes targetType)
        {
            // Don't update UI from self to same library
            if (currentType == targetType)
                return;

            // If the target category list is not set yet, we load it later anyway, so no need to update it
            if (GetLibraryCategoryList(targetType) == null)
                return;
            
            // Rebuilds the category buttons for the library being switched to.
            PopulateCategoryPanel(targetType);
        }

        /// <summary>
        /// Chooses the category set and cache use per library. Example: public with category 5 and
        /// no keyword requests [5]; category 0 or any keyword requests every public category id.
        /// For tenant, category 0 or a keyword sends an empty list. The server is skipped only when
        /// tryLoadFromCache is set and the cache matches both category and keyword.
        /// </summary>
        public void LoadModelLibrary(LibraryTypes type, int category, string keywordFilter = null, Action onComplete = null, bool tryLoadFromCache = false)
        {
            // Must run before CurrentLibrary is overwritten, because it compares the old library
            // with the new one.
            RefreshCategoryListUI(CurrentLibrary, type);
            CurrentLibrary = type;

            // A null or empty keyword clears the search bar without raising its change event, so
            // no new debounced search starts.
            _keywordSearchFilter = keywordFilter;
            if (keywordFilter.IsNullOrEmpty())
                ClearSearchBarWithoutNotify();

            // Shows the cached list and the loading status at once, before any request completes.
            SetActiveModelList(type);
            ShowOfflineStatusPanel();

            // Only one library request is tracked, so a pending one is aborted before a new one
            // can start.
            if (IsAlreadyRequestingLibrary)
            {
                AbortGettingLibrary(type);
            }

            bool reloadFromServer = false;
            switch (type)
            {
                case LibraryTypes.PublicLibrary:
                    SetupPublicModelsPanel();

                    // Default request set is just the chosen category.
                    var categoriesToRetrieve = new List<int> { category };
                    if (category == 0 || !keywordFilter.IsNullOrEmpty())
                        categoriesToRetrieve = _publicCategoryList;
                    
                    // Example: tryLoadFromCache true, cache holding non-empty models for category
                    // 3 with keyword "", request for 3 with "" gives false and replays the cache.
                    // A null keyword does not match a cached "".
                    reloadFromServer = !(tryLoadFromCache && _cachedPublicModels.IsCached(category, keywordFilter));
                    // The completion selects the category, runs onComplete, starts grid
                    // population, then stores the list with the controller's current index and
                    // keyword as the new cache parameters.
                    GetPublicLibrary(categoriesToRetrieve, keywordFilter, () =>
                    {
                        _categoryPanelController.SetCurrentCategoryIndex(LibraryTypes.PublicLibrary, category);
                        onComplete?.Invoke();

                        LoadModelList(LibraryTypes.PublicLibrary);
                        _cachedPublicModels.Update(_activeModelList, GetCurrentCategoryIndex(LibraryTypes.PublicLibrary),
                            _keywordSearchFilter);
                    }, reloadFromServer);

                    break;
                case LibraryTypes.TenantLibrary:
                    // Prepares the tenant panel, clearing the grid when the account may view it.
                    SetupTeamModelsPanel();
                    
                    // Tenant "all categories" and keyword searches send an empty category list
                    // instead of a list of ids.
                    var tenantCategoriesToRetrieve = new List<int> { category };
                    if (category == 0 || !keywordFilter.IsNullOrEmpty())
                        tenantCategoriesToRetrieve = new List<int>();
                    
                    reloadFromServer = !(tryLoadFromCache && _cachedTenantModels.IsCached(category, keywordFilter));
                    // Same completion sequence as the public branch, applied to the tenant library
                    // and cache.
                    GetTenantLibrary(tenantCategoriesToRetrieve, keywordFilter, () =>
                    {
                        _categoryPanelController.SetCurrentCategoryIndex(LibraryTypes.TenantLibrary, category);
                        onComplete?.Invoke();

                        LoadModelList(LibraryTypes.TenantLibrary);
                        _cachedTenantModels.Update(_activeModelList, GetCurrentCategoryIndex(LibraryTypes.TenantLibrary),
                            _keywordSearchFilter);
                    }, reloadFromServer);

                    break;
            }
        }

        private void LoadModelList(LibraryTypes type)
        {
            // Stores the handle so CancelPopulateModelList can stop this population.
            _populateModelListCoroutine = StartCoroutine(CRPopulateModelList(type));
        }

        /// <summary>
        /// Empties the grid without touching the caches and stops pending population before
        /// loading. The server callback builds the list, updates the UI, then runs onComplete.
        /// </summary>
        private void GetPublicLibrary(List<int> categories, string keywordFilter, Action onComplete, bool reloadFromServer = true)
        {
            ClearModelList(false);
            CancelPopulateModelList();

            if (reloadFromServer)
            {
                _modelLibraryRequest = JigSingleton<ServerManager>.Instance.DownloadModelLibraryPaginated
                    (LibraryTypes.PublicLibrary, categories, modelList =>
                    {
                        OnModelLibraryDownloaded(modelList);
                        SetPublicLibraryCompleteUI();
                        onComplete?.Invoke();
                    }, keywordFilter);
            }
            else
            {
                // The cache replay runs on the GameManager's coroutine runner, so stopping this
                // panel's coroutines does not stop it.
                JigSingleton<GameManager>.Instance.StartCoroutine(LoadCachedLibrary(LibraryTypes.PublicLibrary, onComplete));
            }
        }

        /// <summary>
        /// Hides the loading status, stops pending population and shows the model panel in place of
        /// onboarding.
        /// </summary>
        private void SetPublicLibraryCompleteUI()
        {
            _offlineStatusButton.gameObject.SetActive(false);
            CancelPopulateModelList();

            _onboardingPanel.SetActive(false);
            _modelPanel.SetActive(true);
        }

        /// <summary>
        /// Unlike the public path, the grid is not cleared here; SetupTeamModelsPanel does that.
        /// Without tenant permission only an alert is shown and onComplete is not called.
        /// </summary>
        private void GetTenantLibrary(List<int> categories, string keywordFilter, Action onComplete, bool reloadFromServer)
        {
            CancelPopulateModelList();

            if (JigSingleton<AccountManager>.Instance.ViewTenantLibraryAllowed)
            {
                if (reloadFromServer)
                {
                    _modelLibraryRequest = JigSingleton<ServerManager>.Instance.DownloadModelLibraryPaginated
                        (LibraryTypes.TenantLibrary, categories, modelList =>
                        {
                            OnTenantModelLibraryDownloaded(modelList);
                            SetTenantLibraryCompleteUI();
                            onComplete?.Invoke();
                        }, keywordFilter);
                }
                else
                {
                    JigSingleton<GameManager>.Instance.StartCoroutine(LoadCachedLibrary(LibraryTypes.TenantLibrary, onComplete));
                }
            }
            else
            {
                AlertManager.ShowNativeAlert("Oops!",
                    "You don’t have permission to view your team’s object library.");
            }
        }

        /// <summary>
        /// Waits 0.25 s, re-points the active list at the cache, then applies the same completion
        /// UI as a server reply.
        /// </summary>
        private IEnumerator LoadCachedLibrary(LibraryTypes type, Action onComplete)
        {
            yield return new WaitForSeconds(0.25f);
            SetActiveModelList(type);

            if (type == LibraryTypes.PublicLibrary)
            {
                SetPublicLibraryCompleteUI();
            }
            else
            {
                SetTenantLibraryCompleteUI();
            }

            onComplete?.Invoke();
        }

        /// <summary>
        /// Aborts the single tracked library request and clears the handle so
        /// IsAlreadyRequestingLibrary becomes false.
        /// </summary>
        private void AbortGettingLibrary(LibraryTypes type)
        {
            _modelLibraryRequest?.Abort();
            _modelLibraryRequest = null;
        }

        /// <summary>
        /// Puts the status button into a non-clickable loading state; OnDownloadingLibraryFailed
        /// later makes it clickable so OnOfflineButtonClicked can retry.
        /// </summary>
        private void ShowOfflineStatusPanel()
        {
            _offlineStatusButton.gameObject.SetActive(true);
            _offlineStatusButton.interactable = false;
            _statusLoadingImage.gameObject.SetActive(true);
            _statusLabel.text = _retrievingText;
        }

        /// <summary>
        /// Clears the request handle first so a new request may start; a null reply only logs and
        /// leaves the lists unchanged, otherwise the "Models" array becomes the public list.
        /// </summary>
        public void OnModelLibraryDownloaded(JSONObject modelList)
        {
            _modelLibraryRequest = null;

            if (modelList == null)
            {
                Debug.LogError("Couldn't get the model list from the server");
                return;
            }

            var models = modelList.GetArray("Models");

            MakeModelList(models);
        }

        /// <summary>
        /// The tenant cache is replaced before the null check, so even a null or aborted reply
        /// leaves an empty tenant cache behind.
        /// </summary>
        private void OnTenantModelLibraryDownloaded(JSONObject modelList)
        {
            _modelLibraryRequest = null;

            _cachedTenantModels = new CachedModelList();

            if (modelList == null)
            {
                // NOTE : When aborted, the modelList is always null, so we are going to ignore here because we don't want a redundant debug log
                Debug.Log("Couldn't get the tenant model list from the server or the request has been aborted");
                return;
            }

            var models = modelList.GetArray("Models");

            MakeModelList(models, true);
        }

        /// <summary>
        /// Onboarding appears only when the tenant list is empty and no keyword is active, so an
        /// empty search result does not show it.
        /// </summary>
        private void SetTenantLibraryCompleteUI()
        {
            _offlineStatusButton.gameObject.SetActive(false);

            //NOTE: If the library and search filter are empty, show the onboarding panel
            if (_activeModelList.Count == 0 && _keywordSearchFilter.IsNullOrEmpty())
            {
                _onboardingPanel.SetActive(true);
            }
        }

        /// <summary>
        /// Shows the error text, enables the status button for retry and hides the spinner.
        /// </summary>
        private void OnDownloadingLibraryFailed(object arg0, object arg1)
        {
            _statusLabel.text = _errorText;
            _offlineStatusButton.interactable = true;
            _statusLoadingImage.gameObject.SetActive(false);
        }

        /// <summary>
        /// Clears the matching request handle. A null reply installs an empty category list so that
        /// later lookups are not null, and the buttons are rebuilt only when this library is the
        /// one on screen; otherwise RefreshCategoryListUI rebuilds them on switch.
        /// </summary>
        public void OnModelCategoryListRetrieved(LibraryTypes libraryType, ModelCategories modelCategories)
        {
            if (libraryType == LibraryTypes.PublicLibrary)
                _publicCategoriesRequest = null;
            else if (libraryType == LibraryTypes.TenantLibrary)
                _tenantCategoriesRequest = null;

            if (modelCategories == null)
            {
                if (libraryType == LibraryTypes.PublicLibrary)
                    PublicLibraryCategoryList = new ModelCategories();
                else
                    TenantLibraryCategoryList = new ModelCategories();

                if (CurrentLibrary == libraryType)
                    PopulateCategoryPanel(libraryType);
                return;
            }

            // Keeps only active categories while passing the server's order list through
            // unchanged.
            var newCategoryList = new ModelCategories
            {
                Categories = modelCategories.Categories.Where(c => c.IsActive).ToList(),
                CategoryOrder = modelCategories.CategoryOrder,
            };

            if (libraryType == LibraryTypes.PublicLibrary)
                PublicLibraryCategoryList = newCategoryList;
            else
                TenantLibraryCategoryList = newCategoryList;

            if (CurrentLibrary == libraryType)
                PopulateCategoryPanel(libraryType);
        }

        /// <summary>
        /// Clears the target list in place and rebuilds it from JSON. Entries that fail to parse
        /// are skipped, and only the first failure raises an alert. A null array leaves the target
        /// empty.
        /// </summary>
        public void MakeModelList(JSONArray models, bool isTenantLibrary = false)
        {
            var modelsTarget = isTenantLibrary ? _cachedTenantModels.Models : _cachedPublicModels.Models;
            modelsTarget.Clear();

            if (models != null)
            {
                bool importErrorShown = false;
                for (int i = 0; i < models.Length; i++)
                {
                    var newEntry = JigUtilities.TryFromJson<LibraryEntry<LibraryModel>>(models[i].ToString(), true);
                    
                    if (newEntry == null)
                    {
                        if (!importErrorShown)
                        {
                            Debug.LogError($"Library entry failed to deserialize.");
                            AlertManager.ShowNativeAlert("Oops!", "One of your models couldn't be retrieved. This could be because of invalid characters in its name.\n", null, null, null, null, true);
                            importErrorShown = true;
                        }

                        continue;
                    }

                    // Tags each entry with its source library for later use.
                    newEntry.IsFromTenantLibrary = isTenantLibrary;
                    
                    // NOTE: Manipulate updated entries to appear only on Tenant Libraries
                    if (JigUtilities.CompareVersion(newEntry.Version, "13.0") > 0 ||
                        JigUtilities.CompareVersion(newEntry.Version, "1.0") < 0)
                    {
                        if (!isTenantLibrary)
                            continue;

                        newEntry.RequireAppUpdate = true;
                    }

                    // A duplicate id keeps only the first entry.
                    if (modelsTarget.Any(m => m.Id == newEntry.Id))
                        continue;

                    modelsTarget.Add(newEntry);
                }
            }

            // The rebuilt cache list becomes the active list.
            _activeModelList = modelsTarget;
        }

        /// <summary>
        /// Builds the button order. Example: CategoryOrder [7, 3, 5] and ids [5, 9, 3] sort to 9,
        /// 3, 5, because an id absent from the order gets IndexOf -1 and comes first, while OrderBy
        /// keeps ties in their original order.
        /// </summary>
        private void PopulateCategoryPanel(LibraryTypes libraryType)
        {
            var categoryList = libraryType == LibraryTypes.PublicLibrary ? _publicCategoryList : _tenantCategoryList;
            
            var activeCategoryList = GetLibraryCategoryList(libraryType);
            if (categoryList == null || activeCategoryList == null)
                return;

            // Clearing mutates the same list instance that LoadModelLibrary passes as the public
            // request set.
            categoryList.Clear();
            foreach (var cat in activeCategoryList.Categories)
            {
                if (categoryList.Contains(cat.CategoryId))
                    continue;

                categoryList.Add(cat.CategoryId);
            }

            // Accounts that are not staff do not get the test category button.
            if (!JigSingleton<AccountManager>.Instance.IsQuanoRenStaff)
                categoryList.Remove(activeCategoryList.TestCategoryIndex);

            var sortedCategoryList = categoryList.OrderBy(d => activeCategoryList.CategoryOrder.IndexOf(d)).ToList();

            var currentCategoryIndex = GetCurrentCategoryIndex(libraryType);
            _categoryPanelController.SetCategoryButtons(libraryType, sortedCategoryList, currentCategoryIndex);
        }

        /// <summary>
        /// Fills the grid in one call, clears the status text, scrolls to the top (normalized
        /// position 1) and selects the current category button without notification; the single
        /// yield only makes it a coroutine.
        /// </summary>
        private IEnumerator CRPopulateModelList(LibraryTypes type)
        {
            _scrollGrid.SetItems(_activeModelList);
            _statusLabel.text = string.Empty;

            _scrollGrid.SetVirtualAbstractNormalizedScrollPosition(1, true, out _);
            _categoryPanelController.SelectCategoryButton(GetCurrentCategoryIndex(CurrentLibrary), false, false);

            yield return null;
        }

        /// <summary>
        /// Stops the population coroutine when one was started; the handle is kept afterwards.
        /// </summary>
        public void CancelPopulateModelList()
        {
            if (_populateModelListCoroutine != null)
            {
                StopCoroutine(_populateModelListCoroutine);
            }
        }

        public void ClearCategoryList()
        {
            _publicCategoryList.Clear();
            _tenantCategoryList.Clear();
        }

        /// <summary>
        /// In offline demo mode nothing is removed, not even the grid items. Passing false keeps
        /// both caches; unused assets are unloaded afterwards.
        /// </summary>
        public void ClearModelList(bool clearCachedLists = true)
        {
            //NOTE: We can't Remove all items when is offline demo mode
            if (JigSingleton<ServerManager>.Instance.IsOfflineDemo)
                return;

            _scrollGrid.RemoveAllItems();

            if (clearCachedLists)
            {
                _cachedTenantModels = new CachedModelList();
                _cachedPublicModels = new CachedModelList();
            }

            JigUtilities.UnloadUnusedAssets();
        }

        private void ClearSearchBarWithoutNotify()
        {
            // Clearing without notify avoids starting another debounced search.
            _searchInputField.SetTextWithoutNotify("");
            _clearSearchButton.gameObject.SetActive(false);
        }
        
        public void OnSearchInputFieldValueChanged(string searchString)
        { 
            // Clear-button visibility is based on the raw text, before special characters are
            // stripped.
            _clearSearchButton.gameObject.SetActive(!searchString.IsNullOrEmpty());
            searchString = searchString.RemoveSpecialCharacters();
            // Writes the stripped text back without notify so this handler is not re-entered.
            _searchInputField.SetTextWithoutNotify(searchString);
            
            // Restarting the timer per keystroke means typing "abc" quickly with a 0.5 s delay
            // triggers one search for "abc", 0.5 s after the last key.
            if (_debounceCoroutine != null)
                StopCoroutine(_debounceCoroutine);

            _debounceCoroutine = StartCoroutine(DebouncedSearch(searchString));
        }
        
        private IEnumerator DebouncedSearch(string searchString)
        {
            yield return new WaitForSeconds(_debounceDelay);
            // Reloads the current library and category with the keyword, then logs the search.
            LoadModelLibrary(CurrentLibrary, GetCurrentCategoryIndex(CurrentLibrary), searchString);
            
            JigAnalytics.LogModelStoreSearched(searchString);
        }

        public void OnClearSearchButtonClicked()
        {
            // Assigning text, unlike SetTextWithoutNotify, raises the input field's value-changed
            // event.
            _searchInputField.text = string.Empty;
        }

        public void OnImportModelButtonClicked()
        {
            // Import is disabled in offline demo mode.
            if (JigSingleton<ServerManager>.Instance.IsOfflineDemo)
            {
                DemoManager.ShowFeatureDisabledPopup();
                return;
            }

            JigAnalytics.LogImportOwnModelButtonClicked();
            SelectModel();

            JigSingleton<GameManager>.Instance.StartImportButtonClickedTimer();
        }

        /// <summary>
        /// Handles the picker result. A success with an empty path returns silently, while a
        /// failure shows the error popup.
        /// </summary>
        private void SelectModel()
        {
            Action<FileImportResult> selectImportFileCallback = result =>
            {
                if (result.IsSuccess)
                {
                    if (string.IsNullOrEmpty(result.FilePath)) return;

                    var filePath = result.FilePath;
                    // Extension is lowercased with the dot removed, e.g. "Part.SLDPRT" gives
                    // "sldprt".
                    var extension = Path.GetExtension(filePath)?.ToLower().Trim('.');
                    // The size warning applies only to Pro accounts. Because the checks form an
                    // if/else-if chain, a large Pro file gets this warning and skips the
                    // per-extension notices.
                    if (new FileInfo(result.FilePath).Length > _largeFileWarningSize * 1024 * 1024 && JigSingleton<AccountManager>.Instance.IsPro)
                    {
                        JigSingleton<UIManager>.Instance.ShowPopup(
                            "Just so you know...", _largeFileWarning, PopupType.None, true,
                            PopupButton.Cancel("Cancel"),
                            PopupButton.Primary("Ok", () =>
                            {
                                OnModelsSelected(new List<string> { filePath });
                            }));
                        return;
                    }
                    else if (extension == "sldprt" || extension == "sldasm")
                    {
                        // Each extension notice is shown once per device; the flag is set before
                        // showing, so cancelling still counts as seen and Continue imports the
                        // file.
                        if (PlayerPrefs.GetInt("solidworksFormatPopupSeen", 0) == 0)
                        {
                            PlayerPrefs.SetInt("solidworksFormatPopupSeen", 1);
                            var readMorePopup = JigSingleton<UIManager>.Instance.PopupMedia;
                            readMorePopup.Configure("SolidWorks file import", "We currently only support uploading one SolidWorks file at a time. If you would like to import an entire project (.sldasm + .sldprt), please check our <link=https://links.example/e/import-guidelines>SolidWorks guidelines.</link>");
                            readMorePopup.Show(PopupButton.Cancel("Cancel"), PopupButton.Primary("Continue", () =>
                            {
                                OnModelsSelected(new List<string> {filePath});
                            }));
                            return;
                        }
                    }
                    else if (extension == "fbx")
                    {
                        if (PlayerPrefs.GetInt("fbxFormatPopupSeen", 0) == 0)
                        {
                            PlayerPrefs.SetInt("fbxFormatPopupSeen", 1);
                            var readMorePopup = JigSingleton<UIManager>.Instance.PopupMedia;
                            readMorePopup.Configure("FBX file import (beta)", "Meshes, colors, and PBR materials will be imported, but not animations. We will progressively roll out support for more features soon.");
                            readMorePopup.Show(PopupButton.Cancel("Cancel"), PopupButton.Primary("Continue", () =>
                            {
                                OnModelsSelected(new List<string> {filePath});
                            }));
                            return;
                        }
                    }
                    else if (extension == "glb" || extension == "gltf")
                    {
                        if (PlayerPrefs.GetInt("gltfFormatPopupSeen", 0) == 0)
                        {
                            PlayerPrefs.SetInt("gltfFormatPopupSeen", 1);
                            var readMorePopup = JigSingleton<UIManager>.Instance.PopupMedia;
                            readMorePopup.Configure("glTF file import (beta)", "Meshes, colors, and PBR materials will be imported, but not animations. We will progressively roll out support for more features soon.");
                            readMorePopup.Show(PopupButton.Cancel("Cancel"), PopupButton.Primary("Continue", () =>
                            {
                                OnModelsSelected(new List<string> {filePath});
                            }));
                            return;
                        }
                    }
                    else if (extension == "usdz")
                    {
                        if (PlayerPrefs.GetInt("usdzFormatPopupSeen", 0) == 0)
                        {
                            PlayerPrefs.SetInt("usdzFormatPopupSeen", 1);
                            var readMorePopup = JigSingleton<UIManager>.Instance.PopupMedia;
                            readMorePopup.Configure("USDZ file import (beta)", "Meshes, colors, and PBR materials will be imported, but not animations. We will progressively roll out support for more features soon.");
                            readMorePopup.Show(PopupButton.Cancel("Cancel"), PopupButton.Primary("Continue", () =>
                            {
                                OnModelsSelected(new List<string> {filePath});
                            }));
                            return;
                        }
                    }

                    // Extensions without a notice, or whose notice was already seen, import
                    // directly.
                    OnModelsSelected(new List<string> { filePath });
                }
                else
                {
                    ShowImportErrorPopup(result);
                }
            };

            // The picker is limited to model files and the account's upload size limit.
            var options = new FileImportOptions()
            {
                ModelMaxSize = JigSingleton<AccountManager>.Instance.ModelUploadMaxSize,
                FileTypes = new FileType[] { FileType.MODEL }
            };

            FileImporter.PickSingleFile(selectImportFileCallback, options);
        }

        /// <summary>
        /// Every selection passes through the optimization modal step.
        /// </summary>
        private void OnModelsSelected(List<string> filePaths)
        {
            ShowOptimizationModalThenImport(filePaths);
        }

        private void ShowOptimizationModalThenImport(List<string> filePaths)
        {
            var optimizationModal = JigSingleton<UIManager>.Instance.ModelOptimizationModal;

            // Without a usable modal, the import runs with the saved optimization options.
            if (optimizationModal == null || !optimizationModal.IsUsable)
            {
                ImportSelectedModels(filePaths, ModelUploadOptimizationOptions.Load());
                return;
            }

            // Message example: one file gives "Importing chair.obj", three files give "Importing 3
            // models".
            var message = filePaths.Count == 1
                ? $"Importing {Path.GetFileName(filePaths[0])}"
                : $"Importing {filePaths.Count} models";

            optimizationModal.Show(
                message,
                ModelUploadOptimizationOptions.Load(),
                options => ImportSelectedModels(filePaths, options),
                null);
        }

        /// <summary>
        /// Logs analytics for each non-empty path, updates the user attribute once if any path was
        /// logged, then passes the full list, empty entries included, to the loader.
        /// </summary>
        private void ImportSelectedModels(List<string> filePaths, ModelUploadOptimizationOptions optimizationOptions)
        {
            bool anyImport = false;
            foreach (var filePath in filePaths)
            {
                if (string.IsNullOrEmpty(filePath)) continue;

                JigAnalytics.LogOwnModelLoaded(Path.GetFileNameWithoutExtension(filePath), Path.GetExtension(filePath));
                anyImport = true;
            }

            if (anyImport)
            {
                JigSingleton<AccountManager>.Instance.UpsertUserAttributesHasLoadedOwnModel();
            }

            GameManager.ModelLoader.ImportLocalModels(filePaths, optimizationOptions);
        }

        private void ShowImportErrorPopup(FileImportResult importResult)
        {
            _errorPopup?.Hide(false);

            // MODEL_MAX_SIZE, UNSUPPORTED_TYPE and any unlisted error share the default branch;
            // only TENANT_STORAGE differs. Both branches offer re-opening the picker.
            switch (importResult.Error.ErrorType)
            {
                case FileImportErrorType.MODEL_MAX_SIZE:
                case FileImportErrorType.UNSUPPORTED_TYPE:
                default:
                    // Logs the file's name, byte length and lowercased extension before the popup.
                    var fileInfo = new FileInfo(importResult.FilePath);
                    JigAnalytics.LogEventWithFileParameters(
                        "OwnModelLoadedFilesizeLimit_FeatureGateShown",
                        fileInfo.Name, fileInfo.Length.ToString(),
                        Path.GetExtension(importResult.FilePath)?.ToLower());

                    _errorPopup = JigSingleton<UIManager>.Instance.PopupMedia;
                    _errorPopup.Configure(importResult.Error.Title, importResult.Error.Message, PopupType.Info, false, "Don't show this again", true);
                    _errorPopup.SetWarning(importResult.Error.WarningNotification);
                    _errorPopup.RegisterLinkCallback(nameof(PopupErrorHelper.OnUpgradeLinkClicked),
                        PopupErrorHelper.OnUpgradeLinkClicked);
                    _errorPopup.Show(PopupButton.Primary("Upload a different file", SelectModel));
                    break;
                case FileImportErrorType.TENANT_STORAGE:
                    PopupErrorHelper.CreateTenantStorageErrorPopup(importResult.Error, SelectModel);
                    break;
            }
        }

        /// <summary>
        /// Tenant loads log the display name split into name and extension. Public loads log the
        /// first category id (the default value when there is none) and that category's name, which
        /// is null if the category list is not loaded or holds no such id.
        /// </summary>
        public void LogModelLoadedStat(LibraryEntry<LibraryModel> selectedEntry)
        {
            if (CurrentLibrary == LibraryTypes.TenantLibrary)
            {
                var modelName = Path.GetFileNameWithoutExtension(selectedEntry.DisplayName);
                var modelExtension = Path.GetExtension(selectedEntry.DisplayName);

                JigAnalytics.LogTenantModelLoaded(modelName, modelExtension);
            }
            else
            {
                var caterogyId = selectedEntry.Categories.FirstOrDefault();
                var category = PublicLibraryCategoryList?.Categories?
                    .Where(c => c.CategoryId == caterogyId)
                    .FirstOrDefault()?.DisplayName;

                JigAnalytics.LogLibraryModelLoaded(selectedEntry.Id, selectedEntry.DisplayName, caterogyId, category);
            }
        }

        /// <summary>
        /// The cache is used only when switching from another library; clicking while already on
        /// public forces a server reload.
        /// </summary>
        public void OnPublicModelsButtonClicked()
        {
            LoadModelLibrary(LibraryTypes.PublicLibrary, GetCurrentCategoryIndex(LibraryTypes.PublicLibrary), "", null,
                CurrentLibrary != LibraryTypes.PublicLibrary);
        }

        /// <summary>
        /// Always clears the search bar; with getLibrary false nothing is loaded.
        /// </summary>
        public void OnTeamModelsButtonClicked(bool getLibrary = true)
        {
            ClearSearchBarWithoutNotify();

            if (getLibrary)
                LoadModelLibrary(LibraryTypes.TenantLibrary, GetCurrentCategoryIndex(LibraryTypes.TenantLibrary), "", null,
                    CurrentLibrary != LibraryTypes.TenantLibrary);
        }

        /// <summary>
        /// Without tenant permission the model panel is hidden; otherwise the grid is cleared and
        /// the loading text shown. Either way the tenant button, category panel, tenant anchor and
        /// manage link are set.
        /// </summary>
        private void SetupTeamModelsPanel()
        {
            _onboardingPanel.SetActive(false);
            if (!JigSingleton<AccountManager>.Instance.ViewTenantLibraryAllowed)
            {
                _modelPanel.SetActive(false);
            }
            else
            {
                _scrollGrid.RemoveAllItems();

                _modelPanel.SetActive(true);
                _statusLabel.text = _retrievingText;
            }
            _teamModelsButton.SelectWithoutNotify(true);
            _categoryPanel.SetActive(true);
            _categoryPanelController.SetScrollViewBottomAnchor(_tenantCategoryScrollViewBottomAnchor);
            _manageTenantLibraryLink.gameObject.SetActive(true);
        }

        /// <summary>
        /// Public counterpart: always shows the model panel and hides the manage-library link.
        /// </summary>
        private void SetupPublicModelsPanel()
        {
            _onboardingPanel.SetActive(false);
            _modelPanel.SetActive(true);

            _publicModelsButton.SelectWithoutNotify(true);
            _categoryPanel.SetActive(true);
            _categoryPanelController.SetScrollViewBottomAnchor(_publicCategoryScrollViewBottomAnchor);
            _manageTenantLibraryLink.gameObject.SetActive(false);
        }

        /// <summary>
        /// Retry after a failure reloads the current library and category with an empty keyword; an
        /// unlisted library value falls back to public.
        /// </summary>
        public void OnOfflineButtonClicked()
        {
            var type = CurrentLibrary switch
            {
                LibraryTypes.PublicLibrary => LibraryTypes.PublicLibrary,
                LibraryTypes.TenantLibrary => LibraryTypes.TenantLibrary,
                _ => LibraryTypes.PublicLibrary,
            };

            LoadModelLibrary(type, GetCurrentCategoryIndex(CurrentLibrary), "");
        }

        public void OnDownloadLinkButtonClicked()
        {
            OpenUrlWrapper.OpenUrl("https://links.example/e/download-desktop");
        }

        public void OnGoToDashboardButtonClicked()
        {
            OpenUrlWrapper.OpenUrl(WebUrls.DASHBOARD_URL);
        }

        public void OnTeamOnboardingLearnMoreButtonClicked()
        {
            OpenUrlWrapper.OpenUrl("https://links.example/e/model-library-help");
        }

        public void OnHelpButtonClicked()
        {
            OpenUrlWrapper.OpenUrl("https://links.example/e/import-guidelines");
        }

        public void OnManageTenantLibraryLinkClicked()
        {
            OpenUrlWrapper.OpenUrl(WebUrls.DASHBOARD_LIBRARY);
        }

        /// <summary>
        /// The subscriptions here are mirrored one for one in OnDisable, so handlers run only while
        /// the panel is enabled; both lists must be changed together.
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();

            EventManager.StartListening(Events.DownloadingLibraryFailed, OnDownloadingLibraryFailed);
            EventManager.StartListening(Events.ModelCategorySelected, OnModelCategorySelected);
            EventManager.StartListening(Events.ExitingWorkSpace, OnExitingWorkspace);
            EventManager.StartListening(Events.EnteringWorkspace, OnEnteringWorkspace);
            EventManager.StartListening(Events.TenantDataRead, OnTenantDataRead);
            EventManager.StartListening(Events.ResolutionChanged, OnResolutionChanged);
            EventManager.StartListening(Events.LibraryModelDeleted, OnLibraryModelDeleted);
        }

        protected override void OnDisable()
        {
            base.OnDisable();

            EventManager.StopListening(Events.DownloadingLibraryFailed, OnDownloadingLibraryFailed);
            EventManager.StopListening(Events.ModelCategorySelected, OnModelCategorySelected);
            EventManager.StopListening(Events.ExitingWorkSpace, OnExitingWorkspace);
            EventManager.StopListening(Events.EnteringWorkspace, OnEnteringWorkspace);
            EventManager.StopListening(Events.TenantDataRead, OnTenantDataRead);
            EventManager.StopListening(Events.ResolutionChanged, OnResolutionChanged);
            EventManager.StopListening(Events.LibraryModelDeleted, OnLibraryModelDeleted);
        }

        /// <summary>
        /// The category index arrives boxed as an object, so the cast requires an int. It reloads
        /// the current library with an empty keyword.
        /// </summary>
        public void OnModelCategorySelected(object target, object categoryIndex)
        {
            LoadModelLibrary(CurrentLibrary, (int)categoryIndex, "");
        }

        public void OnEnteringWorkspace(object target, object data)
        {
            Initialize();
        }

        /// <summary>
        /// The deleted entry arrives as the event target; null is ignored, and only the grid is
        /// updated while the cached lists still hold the entry.
        /// </summary>
        public void OnLibraryModelDeleted(object target, object data)
        {
            if (target == null)
                return;

            var entry = (LibraryEntry<LibraryModel>)target;
            _scrollGrid.RemoveItem(entry);
        }

        /// <summary>
        /// The flag is set before Hide so that FinishHiding, run after the 0.3 s slide, drops the
        /// caches; both category selections return to their defaults.
        /// </summary>
        private void OnExitingWorkspace(object target, object data)
        {
            _leavingWorkspace = true;
            Hide();
            _categoryPanelController.SetCurrentCategoryIndex(LibraryTypes.PublicLibrary, ModelCategories.DEFAULT_CATEGORY_INDEX);
            _categoryPanelController.SetCurrentCategoryIndex(LibraryTypes.TenantLibrary, 0);
        }

        /// <summary>
        /// Each allowed extension entry contributes its first comma-separated part, uppercased and
        /// dot-prefixed. Example: entries "obj" and "stl,stla" give ".OBJ .STL". The Pro label
        /// shows only the size limit, the free label the formats plus the limit. Tenant categories
        /// are then requested again.
        /// </summary>
        private void OnTenantDataRead(object arg0, object arg1)
        {
            _allowedFormatsDescription = string.Empty;

            if (JigSingleton<AccountManager>.Instance.IsPro)
            {
                for (int i = 0; i < FileImportSettings.AllowedModelExtensionsPro.Length; i++)
                {
                    _allowedFormatsDescription += "." + FileImportSettings.AllowedModelExtensionsPro[i].Split(',')[0].ToUpper() + (i == FileImportSettings.AllowedModelExtensionsPro.Length - 1 ? string.Empty : " ");
                }
                _importRestrictionLabel.text = $"{JigSingleton<AccountManager>.Instance.ModelUploadMaxSize}MB max.";
            }
            else
            {
                for (int i = 0; i < FileImportSettings.AllowedModelExtensionsFree.Length; i++)
                {
                    _allowedFormatsDescription += "." + FileImportSettings.AllowedModelExtensionsFree[i].Split(',')[0].ToUpper() + (i == FileImportSettings.AllowedModelExtensionsFree.Length - 1 ? string.Empty : " ");
                }

                _importRestrictionLabel.text = _allowedFormatsDescription + $" / {JigSingleton<AccountManager>.Instance.ModelUploadMaxSize}MB max.";
            }

            _tenantCategoriesRequest?.Abort();
            _tenantCategoriesRequest = JigSingleton<ServerManager>.Instance.DownloadModelCategoryList(LibraryTypes.TenantLibrary, OnModelCategoryListRetrieved);
        }

        /// <summary>
        /// While hidden, the panel is re-parked off-screen after a resolution change; a visible
        /// panel is left as it is here.
        /// </summary>
        private void OnResolutionChanged(object arg0, object arg1)
        {
            //NOTE: We need to update the panel position according to the window size
            if (!IsVisible)
            {
                _mainPanelRect.anchoredPosition = new Vector2(-_mainPanelRect.rect.width, Rect.anchoredPosition.y);
                return;
            }
        }

        /// <summary>
        /// A visible panel is placed back at the navigation bar width.
        /// </summary>
        protected override void OnDeviceOrientationChanged(bool isLandScapeLeft)
        {
            //NOTE: This fix the panel position when window size changes, showing the panel after change the resolution
            if(_isVisible)
                _mainPanelRect.anchoredPosition = new Vector2(JigSingleton<UIController>.Instance.MainCanvasController.NavigationBar.WidthWithOffset, _rect.anchoredPosition.y);
        }

        public void ApplyTheme(JigUIStyle theme)
        {
            Color primaryColor = theme.GetColor(StyleColor.Color1);
            
            _headerShadowImage.color = primaryColor.DuplicateWithAlpha(0.1f);
            _categoriesShadowImage.color = primaryColor.DuplicateWithAlpha(0.1f);
            _onboardingFooterImage.color = primaryColor;
            _learnMoreButtonImage.color = primaryColor;
            _onboardingLabelBackgroundImage.color = primaryColor.DuplicateWithAlpha(0.05f);

            if (_primaryLineImages != null)
            {
                var primaryColorLines = primaryColor.DuplicateWithAlpha(0.3f);
                foreach (var primaryLineImage in _primaryLineImages)
                {
                    primaryLineImage.color = primaryColorLines;
                }
            }
        }
        
        /// <summary>
        /// IsCached needs a non-empty list and an exact category and keyword match, so an empty
        /// result is requested again every time. Update stores the given list reference itself.
        /// </summary>
        private class CachedModelList
        {
            public List<LibraryEntry<LibraryModel>> Models;

            private ModelLibraryRequestParams _params;

            public CachedModelList()
            {
                Models = new List<LibraryEntry<LibraryModel>>();
                _params = new ModelLibraryRequestParams(-1, null);
            }

            public bool IsCached(int category, string keyword)
            {
                return !Models.IsNullOrEmpty() && _params.Equals(category, keyword);
            }

            public void Update(List<LibraryEntry<LibraryModel>> newModels, int category, string keyword)
            {
                Models = newModels;
                _params = new ModelLibraryRequestParams(category, keyword);
            }
        }

        /// <summary>
        /// Compares by category id and by string equality, so a null keyword and "" count as
        /// different requests.
        /// </summary>
        private class ModelLibraryRequestParams
        {
            private readonly int _categoryId;
            public readonly string KeywordFilter;

            public ModelLibraryRequestParams(int categoryId, string keywordFilter)
            {
                _categoryId = categoryId;
                KeywordFilter = keywordFilter;
            }

            public bool Equals(int categoryId, string keywordFilter)
            {
                return _categoryId == categoryId && KeywordFilter == keywordFilter;
            }
        }
        
        /// <summary>
        /// Public comes first, so it is the default value of this enum.
        /// </summary>
        public enum LibraryTypes
        {
            PublicLibrary,
            TenantLibrary
        }
    }
}
