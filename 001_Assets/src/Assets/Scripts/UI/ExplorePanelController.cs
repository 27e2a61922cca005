/*
 * Shows the Explore tab's list of public jigs, grouped into category panels of tiles. Show fills
 * the list the first time, or whenever the list is empty. PopulateList either reads a list from a
 * file in offline demo mode or asks the server, then runs a coroutine that rebuilds the tiles. The
 * CurrentState field ties these together: it is set to Populating when server data arrives, Empty
 * if the panel became inactive while waiting, and Populated once the tiles are laid out. A sign-up
 * banner is shown only to users who are not logged in, and only when the list has jigs.
 */
using QuanoRen.Analytics;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace QuanoRen.UI
{
    public class ExplorePanelController : JigListPanelController
    {
        [SerializeField] GameObject _searchPanel;
        [SerializeField] PromoteSignUpBannerController _promoteSignupBannerPanel;

        public override void Show()
        {
            base.Show();

            // Records in PlayerPrefs that this tab has been opened.
            PlayerPrefs.SetInt("discoverPanelSeen", 1);

            JigSingleton<UIController>.Instance.MainCanvasController.HomePanelController.HomeSideBarController.Hide();
            // This will populate the list for the first time the tab is shown

            if (CurrentState == State.Populating || CurrentState == State.Empty)
                PopulateList(true);
            else
                _promoteSignupBannerPanel.SetVisibility(!Security.IsLoggedIn());

            JigSingleton<UIController>.Instance.MainCanvasController.HomePanelController.SetCurrentPanel(HomePanelType.Explore);
            
            JigAnalytics.LogEnteredExploreTab(Security.IsLoggedIn(), JigSingleton<AccountManager>.Instance.IsPro);
        }
        
        public override void Hide()
        {
            base.Hide();
            
            JigAnalytics.LogLeftExploreTab(Security.IsLoggedIn(), JigSingleton<AccountManager>.Instance.IsPro);
        }
        
        public void PopulateList(bool loading)
        {
            // Hides the banner while loading. The completion callback shows it again if the
            // conditions hold.
            _promoteSignupBannerPanel.SetVisibility(false);
            
            // If offline demo mode is on, use hard-coded public jigs
            if (JigSingleton<ServerManager>.Instance.IsOfflineDemo)
            {
                // In demo mode the file is read only when the list is Empty, and the method
                // returns before any server request or loading indicator.
                if (CurrentState == State.Empty)
                    FileIOCore.GetJigListFromFile(true, (jigs) =>
                    {
                        if (jigs != null && this.gameObject.activeInHierarchy)
                            _populateListCoroutine = StartCoroutine(IPopulateList(jigs));
                    });
                return;
            }
            // The loading indicator appears only for loading calls, and only after the welcome
            // panel has been seen.
            if (loading && PlayerPrefs.HasKey("hasSeenWelcomePanel"))
                LoadingIndicatorCanvasController.StartLoadingIndicator("RetrievePublicJigs", Vector2.zero, "Retrieving Jigs", 0.35f);

            JigSingleton<ServerManager>.Instance.RequestPublicJigs(x =>
            {
                if (this.gameObject.activeInHierarchy)
                {
                    CurrentState = State.Populating;
                    // Stops any population coroutine that is still running before starting a new
                    // one, so two rebuilds do not add tiles at the same time.
                    CancelPopulateList();

                    _populateListCoroutine = StartCoroutine(IPopulateList(x, () =>
                    {
                        LoadingIndicatorCanvasController.StopLoadingIndicator("RetrievePublicJigs");
                        JigSingleton<UIController>.Instance.MainCanvasController.ShowNewsPanel();

                        _promoteSignupBannerPanel.SetVisibility(x != null && x.Count > 0 && !Security.IsLoggedIn());
                        GameManager.RequestReview();
                    }));
                }
                else
                {
                    LoadingIndicatorCanvasController.StopLoadingIndicator("RetrievePublicJigs");
                    // If the panel went inactive during the request, the state is left Empty, so
                    // the next Show requests the list again.
                    CurrentState = State.Empty;
                }
            });
        }

        /// <summary>
        /// Rebuilds the tiles from jigs. Null or empty input still clears the old tiles and
        /// finishes, which sets the state to Populated and runs the callback.
        /// </summary>
        private IEnumerator IPopulateList(List<JigMetaData> jigs, System.Action callback = null)
        {
            // Destroy tiles if already created
            if (_tileDictionary.Count > 0)
                yield return StartCoroutine(ClearTileList());

            if (jigs != null && jigs.Count > 0)
            {
                foreach (JigMetaData details in jigs)
                {
                    // Skips excluded ids and jigs with no category. Only the first category is
                    // used.
                    if (!_excludedJigsId.Contains(details.Id) && details.Categories.Count > 0)
                    {
                        // Any first category containing "jigPack" is placed under the "machines"
                        // panel.
                        string categoryText = details.Categories[0].Contains("jigPack") ? "machines" : details.Categories[0];

                        CreateTile(details, GetOrCreateCategoryPanel(categoryText), 0);
                    }
                }
            }

            RefreshCategoryDisplayNames();

            // Waits a frame so that all category panels exist before their tile sizes are set.
            // Layout is then set a frame later, in a second pass.
            yield return new WaitForEndOfFrame();
            foreach (var cat in _categoryDictionary.Values)
            {
                // First, set size when list of categories are seen at the same time.
                cat.SetTilesSize();
            }

            yield return new WaitForEndOfFrame();
            foreach (var cat in _categoryDictionary.Values)
            {
                // Second, set list layout. 
                // Needed to do this because if I don't call this function, the tiles equalize in size when I enter the tab for the 1st time from offline to online mode.
                cat.SetPanel(false);
            }

            // Moves the search panel after the category panels among its siblings.
            _searchPanel.transform.SetAsLastSibling();
            CurrentState = State.Populated;

            callback?.Invoke();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            EventManager.StartListening(Events.UserLoggedIn, OnUserLoggedIn);
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            EventManager.StopListening(Events.UserLoggedIn, OnUserLoggedIn);
        }

        void OnUserLoggedIn(object arg0, object arg1)
        {
            _promoteSignupBannerPanel.SetVisibility(false);
        }
    }
}
