/*
 * A UI tile for one library model that shows a thumbnail and reacts to its load button. If the
 * entry needs a newer app, it shows a popup and stops; tenant-library entries open the hero panel;
 * other entries hide the store and load at once. Loading runs as a coroutine: remote entries have
 * their size checked against account storage before a download is requested, and local entries
 * with a URI are imported directly. A static _selectedTile records which tile opened the hero
 * panel, so a later ImportStageSelected event loads only that tile.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using QuanoRen.Library;
using System.Collections;
using UnityEngine.Events;

namespace QuanoRen.UI
{
    public class ModelTileController : JigBase
    {
        public TMP_Text ModelName;
        public string ModelUri;
        public RawImage ModelThumbnail;
        public int ModelId;
        public bool IsLocal;
        public GameObject Badge;
        public LibraryEntry<LibraryModel> LibraryEntry;
        public Texture2D PlaceHolder;
        public Texture2D PlaceHolderOBJ;
        public Texture2D PlaceHolderSTL;
        public Texture2D PlaceHolderSTEP;
        public Texture2D PlaceHolderSTP;
        public Texture2D PlaceHolderUnknown;
        
        private ModelStorePanelController _modelStorePanelController;
        /// <summary>
        /// Static, so every tile shares it: the tile whose entry opened the hero panel, held until
        /// OnImportStageSelected consumes it.
        /// </summary>
        private static ModelTileController _selectedTile;
        public override void Awake()
        {
            base.Awake();
            
            _modelStorePanelController = JigSingleton<UIController>.Instance.MainCanvasController.ModelStorePanelController;
            // SetThumbnail or SetSprite replace this later, and IsShowingPlaceholder compares
            // against this same reference.
            ModelThumbnail.texture = PlaceHolder;
        }

        public void OnLoadButtonClick()
        {
            // Checked first, so neither branch below runs for an entry that needs a newer app.
            if (LibraryEntry.RequireAppUpdate)
            {
                string title = "This model was made for a more recent version of QuanoRen. If you want to use it, please update your app.";
                JigSingleton<UIController>.Instance.ShowUpdateRequiredPopup(title);
                return;
            }
			
            if (LibraryEntry.IsFromTenantLibrary)
            {
                // Set before the panel opens so the stage-selection event can later find this
                // tile.
                _selectedTile = this;
                JigSingleton<UIController>.Instance.MainCanvasController.ModelHeroPanel.Show(LibraryEntry, ModelThumbnail.texture);
            }
            else
            {
                // Entries outside the tenant library skip the hero panel and start loading
                // straight away.
                JigSingleton<UIController>.Instance.SetModelStoreVisible(false);
                LoadSelectedModel();
            }
        }
        
        public void LoadSelectedModel()
        {
            StartCoroutine(CRLoadSelectedModel());
        }

        /// <summary>
        /// Coroutine for loading the selected model.
        /// </summary>
        private IEnumerator CRLoadSelectedModel()
        {
            // Loading starts 0.2 seconds after the call instead of in the same frame.
            yield return new WaitForSeconds(0.2f);

            if (!IsLocal)
            {
                long byteAmount = LibraryEntry.Item.GetLibraryModelSizeInBytes();

                // The callback gets whether the bytes fit, plus used and total storage, which the
                // error popup reports when they don't fit.
                JigSingleton<AccountManager>.Instance.ValidateCanStoreFileBytes(byteAmount, (bool result, int amountUsed, int totalStorage) =>
                {
                    if (result == true)
                    {
                        JigSingleton<ServerManager>.Instance.DownloadLibraryModel(
                            LibraryEntry,  true, null);

                        // The thumbnail is also downloaded only when both flags are on.
                        if (JigSingleton<ServerManager>.Instance.SaveJigsToDevice && JigSingleton<ServerManager>.Instance.SaveForRetailDemo)
                        {
                            JigSingleton<ServerManager>.Instance.DownloadModelStoreThumbnail(LibraryEntry.ThumbnailUrl, this);
                        }
                    }
                    else
                    {
                        PopupErrorHelper.CreateTenantStorageErrorPopup(amountUsed, totalStorage, byteAmount);
                    }
                });
            }
            else if (!string.IsNullOrEmpty(ModelUri))
            {
                Debug.LogWarning("-- [ModelTileController] CRLoadSelectedModel - Load local model");
                GameManager.ModelLoader.ImportLocalModel(ModelUri);
            }

            // Runs on every branch, including a local tile whose URI is empty, which imports
            // nothing.
            JigSingleton<UIController>.Instance.MainCanvasController.ModelStorePanelController.LogModelLoadedStat(LibraryEntry);

            yield return null;
        }

        /// <summary>
        /// Sends a request to download the Jig's thumbnail, or loads it from resources in offline demo mode.
        /// </summary>
        public void SetThumbnail(string url)
        {
            //Hack for demo presentations
            if (JigSingleton<ServerManager>.Instance.IsOfflineDemo)
            {
                // In offline demo mode the url argument is ignored and the texture comes from
                // resources.
                Texture2D text = FileIOCore.LoadModelThumbnailFromResource(LibraryEntry);
                SetSprite(text);
            }
            else if (!string.IsNullOrEmpty(url) && !url.Contains("placeholder"))
            {
                // An empty url or one containing "placeholder" leaves the current texture, from
                // Awake, in place.
                JigSingleton<ServerManager>.Instance.DownloadModelStoreThumbnail(url, this);
            }
        }

        public void SetSprite(Texture2D texture)
        {
            if (ModelThumbnail != null)
            {
                ModelThumbnail.texture = texture;
            }
        }
        
        public bool IsShowingPlaceholder()
        {
            Texture imageTexture = ModelThumbnail.texture;
            // The format placeholders such as PlaceHolderOBJ or PlaceHolderSTL are not counted, so
            // a tile showing one returns false.
            return imageTexture == null || imageTexture == PlaceHolder || imageTexture == PlaceHolderUnknown;
        }

        public void OnImportStageSelected(object target, object data)
        {
            string targetString = target?.ToString();
            // Only these two targets trigger a load; any other target, or a null one, is ignored.
            if (targetString != "allStages" &&
                targetString != "currentStage")
                return;

            // Every enabled tile receives the event and only the selected one continues; clearing
            // the selection first means a repeated event loads nothing.
            if (_selectedTile != this)
                return;

            _selectedTile = null;
            LoadSelectedModel();
        }

        private void OnEnable()
        {
            // The subscription lasts only while the tile is enabled, so a disabled tile ignores
            // the event even if it is selected.
            EventManager.StartListening(Events.ImportStageSelected, OnImportStageSelected);
        }

        private void OnDisable()
        {
            EventManager.StopListening(Events.ImportStageSelected, OnImportStageSelected);
        }
    }
}
