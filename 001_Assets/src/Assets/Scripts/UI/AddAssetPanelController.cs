/*
 * Drives the popover menu for adding content: the model store, CAD import, image or video planes,
 * text boxes, and saving or replacing the selected model in the library. SetVisible and
 * UpdateForCurrentSelection keep the save and replace buttons in step with the selection. Each is
 * swapped for a disabled twin whose click explains why the action is unavailable. The model store,
 * image/video, CAD and save actions go through AccountManager.ValidateStorageHasSpace; they
 * continue only on success and otherwise show the tenant storage error popup with the used and
 * total amounts. Selection events and pointer-down on the orbit touch pad are subscribed in
 * OnEnable and removed in OnDisable.
 */
using QuanoRen.Analytics;
using QuanoRen.Core.Data;
using QuanoRen.JigElements;
using QuanoRen.Library;
using QuanoRen.UIToolkit;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using static LibraryJson;
using static QuanoRen.TextureManager;

namespace QuanoRen.UI
{
    public class AddAssetPanelController : PopoverMenu
    {
        [Header("Components")]
        [SerializeField] private Button _saveModelButton;
        [SerializeField] private Button _replaceModelButton;
        [SerializeField] private Button _disabledSaveModelButton;
        [SerializeField] private Button _disabledReplaceModelButton;

        [Header("Model Library")]
        [SerializeField] private Graphic _modelLibraryIcon;

        [Header("Image & Video Uploading")]
        [SerializeField] private TextureUploadPopupController _uploadPopupPrefab;

        [Header("CAD Upload")]
        [SerializeField] private ModelStorePanelController _modelStoreController;

        public Graphic ModelLibraryIcon => _modelLibraryIcon;

        /// <summary>
        /// Set once the upload popup is instantiated; OnImageVideoUploadButtonClicked returns early
        /// while it is non-null, so a second popup is not created on top of it.
        /// </summary>
        private TextureUploadPopupController _uploadPopupController;

        /// <summary>
        /// Hiding through SetVisible also refreshes the buttons and closes the model store if it is
        /// open.
        /// </summary>
        public void Start()
        {
            SetVisible(false);
        }

        /// <summary>
        /// Opening fires AssetImportFlowOpened. In both directions, the button states are refreshed
        /// before base.SetVisible, so the menu is never shown with stale buttons, and an open model
        /// store is closed.
        /// </summary>
        public override void SetVisible(bool isOn, Action onCloseCallback = null)
        {
            if (isOn)
            {
                EventManager.TriggerEvent(Events.AssetImportFlowOpened);
            }

            UpdateForCurrentSelection();

            if (JigSingleton<UIController>.Instance.IsModelStoreVisible)
            {
                JigSingleton<UIController>.Instance.SetModelStoreVisible(false);
            }
            
            base.SetVisible(isOn, onCloseCallback);

            // This hint block runs on both open and close. It needs a HintManager, at least one
            // model in the jig data and no running tutorial. The hint is pinned to whichever save
            // button, enabled or disabled, is active in the hierarchy after the refresh above.
            if (JigSingleton<HintManager>.Instance && JigSingleton<DataManager>.Instance.JigData.JigModelData.Models.Count > 0 &&
                !JigSingleton<UIController>.Instance.TutoController.IsTutorial)
            {
                if (_saveModelButton.gameObject.activeInHierarchy)
                {
                    JigSingleton<HintManager>.Instance.SetTarget("saveModel", _saveModelButton.gameObject);
                }
                else
                {
                    JigSingleton<HintManager>.Instance.SetTarget("saveModel", _disabledSaveModelButton.gameObject);
                }

                JigSingleton<HintManager>.Instance.Show("saveModel");
            }
        }

        /// <summary>
        /// Buttons are enabled only when a single inner-parent element is selected and its model
        /// exists and is neither an image/video upload nor a text box. For example, with one text
        /// box selected, the save button is hidden and its disabled twin shown. With the replace
        /// flag off, the replace button is left as it was in the single-selection case. Nothing
        /// changes when there is no SelectionManager.
        /// </summary>
        private void UpdateForCurrentSelection()
        {
            if (JigSingleton<SelectionManager>.Instance != null)
            {
                GameObject selectedElement = JigSingleton<SelectionManager>.Instance.SelectedElement;

                if (JigSingleton<SelectionManager>.Instance.SelectionCount == 1 && selectedElement != null && selectedElement.IsInnerParent())
                {
                    JigModel model = selectedElement.JigElement().GetJigModel();
                    _saveModelButton.gameObject.SetActive(model != null && !model.IsEasyImageVideoUpload() && !model.IsTextBox());

                    if (QuanoRen.FeatureFlags.Features.IsReplaceModelEnabled)
                    {
                        _replaceModelButton.gameObject.SetActive(model != null && !model.IsEasyImageVideoUpload() && !model.IsTextBox());
                    }
                }
                else
                {
                    _saveModelButton.gameObject.SetActive(false);
                    _replaceModelButton.gameObject.SetActive(false);
                }

                // The disabled twins are derived from the enabled buttons' own active flags, so
                // these lines must run after those flags are set.
                _disabledSaveModelButton.gameObject.SetActive(!_saveModelButton.gameObject.activeSelf);
                _disabledReplaceModelButton.gameObject.SetActive(QuanoRen.FeatureFlags.Features.IsReplaceModelEnabled && !_replaceModelButton.gameObject.activeSelf);
            }
        }

        private void ShowOnlyObjectsWarningPopup(bool isReplacing = false)
        {
            // One popup serves both the save and replace paths; only the body text differs, chosen
            // by isReplacing.
            string body = isReplacing ? "Sorry, only 3D objects can be replaced." : "Sorry, only 3D objects can currently be saved to your library.";

            PopupMediaPanel popup = JigSingleton<UIManager>.Instance.PopupMedia;
            popup.Configure("Saving to your library", body, PopupType.None, false, "Don't show this again", true);
            popup.Show();
        }

        /// <summary>
        /// Returns true only when the selected element's model is an image/video upload or a text
        /// box. No selection, no JigElement or no model all give false, which sends the
        /// disabled-button handlers to the select-whole-object popup instead.
        /// </summary>
        private bool HasSelectedImageOrText()
        {
            if (JigSingleton<SelectionManager>.Instance.SelectedElement == null)
            {
                return false;
            }

            JigElement element = JigSingleton<SelectionManager>.Instance.SelectedElement.JigElement();
            bool hasSelectedTextures = false;

            //Prevent from saving non-model library entry images or text.
            if (element != null)
            {
                JigModel model = element.GetJigModel();
                hasSelectedTextures = model != null && (model.IsEasyImageVideoUpload() || model.IsTextBox());
            }
            return hasSelectedTextures;
        }

        public void OnModelStoreButtonClicked()
        {
            // The panel closes at once; the model store opens later, from the storage check's
            // callback, and only when space is available.
            SetVisible(false);

            JigSingleton<AccountManager>.Instance.ValidateStorageHasSpace((result, amountUsed, totalStorage) =>
            {
                if (result)
                {
                    JigSingleton<UIController>.Instance.SetModelStoreVisible(true);
                }
                else
                {
                    PopupErrorHelper.CreateTenantStorageErrorPopup(amountUsed, totalStorage);
                }
            });
        }

        public void OnImageVideoUploadButtonClicked()
        {
            SetVisible(false);

            // Builds a library entry in memory, with the fixed Id and TenantId set below, to hand
            // to the upload popup flow.
            EntryInfo libraryEntryInfo = new EntryInfo();
            LibraryEntry<LibraryModel> modelEntry = new LibraryEntry<LibraryModel>(null, libraryEntryInfo, "tenant");
            modelEntry.Id = 13516; //manually assign the model library entry with HF 'tenant'
            modelEntry.TenantId = 1;

            // Returns early if this panel already holds an upload popup; the entry built above is
            // then unused.
            if (_uploadPopupController != null)
            {
                return;
            }

            JigSingleton<AccountManager>.Instance.ValidateStorageHasSpace((success, amountUsed, totalStorage) =>
            {
                if (success)
                {
                    ShowImageVideoUploadPopup(modelEntry);
                }
                else
                {
                    PopupErrorHelper.CreateTenantStorageErrorPopup(amountUsed, totalStorage);
                }
            });
        }

        /// <summary>
        /// Empties the element's label text, then has ToolManager spread its Label property across
        /// every stage from StageManager, passing a list that holds only this element's GameObject.
        /// </summary>
        private void ClearDescriptionAndSpreadToAllStages(JigElement element)
        {
            element.SetDescription(string.Empty);
            JigSingleton<ToolManager>.Instance.SpreadProperty(
                ToolManager.ElementProperty.Label, 
                JigSingleton<StageManager>.Instance.Stages, 
                new List<GameObject>() { element.gameObject });
        }

        /// <summary>
        /// Instantiates the popup under the main canvas as the last sibling, so it draws on top.
        /// The popup gets two callbacks: the first handles a video URL, the second an image path
        /// with its bytes. After the library entry loads, both take the model from
        /// GetLastAddedJigModel and the elements from the current selection.
        /// </summary>
        private void ShowImageVideoUploadPopup(LibraryEntry<LibraryModel> modelEntry)
        {
            _uploadPopupController = Instantiate(_uploadPopupPrefab, JigSingleton<UIController>.Instance.MainCanvasController.transform).GetComponent<TextureUploadPopupController>();
            _uploadPopupController.transform.SetAsLastSibling();

            _uploadPopupController.Show((url, originalFilename, originalFileSizeInBytes, assetFileID, languageTag) =>
            {
                JigAsset asset;
                // A missing original filename falls back to the URL.
                if (originalFilename.IsNullOrEmpty())
                {
                    originalFilename = url;
                }

                // Without a language tag, the video asset is keyed to the jig's default language
                // index; with one, it is keyed to that tag.
                if (languageTag.IsNullOrEmpty())
                {
                    asset = JigSingleton<DataManager>.Instance.JigData.JigAssets.GetOrCreateVideoAsset(url, JigSingleton<DataManager>.Instance.JigData.JigMetaData.DefaultLanguageIndex, assetFileID);
                }
                else
                {
                    asset = JigSingleton<DataManager>.Instance.JigData.JigAssets.GetOrCreateVideoAsset(url, languageTag, assetFileID);
                }

                FileIOCore.LoadLibraryModelEntryFromResource(modelEntry.Id, new string[] { "modelLibraryImagePlane" }, (success) =>
                {
                    if (success)
                    {
                        JigModel jigModel = JigSingleton<DataManager>.Instance.GetLastAddedJigModel();
                        // The Contains check stops the tag from being added twice if the model
                        // already carries it.
                        if (!jigModel.InternalTags.Contains("modelLibraryImagePlane"))
                        {
                            jigModel.InternalTags.Add("modelLibraryImagePlane");
                        }

                        // Only RenderedElements get the unlit material and a looping video that
                        // starts playing at once, but every selected element has its description
                        // cleared.
                        foreach (JigElement element in JigSingleton<SelectionManager>.Instance.SelectedJigElements)
                        {
                            if (element is RenderedElement renderedElement)
                            {
                                renderedElement.UseUnlitMaterial();
                                renderedElement.SetVideo(new JigVideoAsset(asset.UID) { Loop = true });
                                renderedElement.PlayVideo();
                            }

                            ClearDescriptionAndSpreadToAllStages (element);
                        }
                    }
                });
            }, (imagePath, textureBytes) => {
                // A null or empty image path does nothing; the entry is not loaded.
                if (!string.IsNullOrEmpty(imagePath))
                {
                    FileIOCore.LoadLibraryModelEntryFromResource(modelEntry.Id, new string[] { "modelLibraryImagePlane" }, (result) =>
                    {
                        if (result)
                        {
                            JigModel jigModel = JigSingleton<DataManager>.Instance.GetLastAddedJigModel();

                            foreach (JigElement element in JigSingleton<SelectionManager>.Instance.SelectedJigElements)
                            {
                                if (element is RenderedElement renderedElement)
                                {
                                    renderedElement.UseUnlitMaterial();
                                }
                            }

                            // The texture is imported as the diffuse texture of the single
                            // SelectedElement, while the tagging and scaling below loop over all
                            // selected elements.
                            JigSingleton<TextureManagerWorkshop>.Instance.ImportTextureForElement(
                            JigSingleton<SelectionManager>.Instance.SelectedElement,
                            TextureManager.TextureType.diffuse.ToString(),
                            imagePath,
                            textureBytes,
                            (imageAsset) => {
                                // Only an import with no error message tags the model and resizes.
                                // On error, the elements keep the unlit material set above and
                                // nothing else changes.
                                if (imageAsset.Error.IsNullOrEmpty())
                                {
                                    if (!jigModel.InternalTags.Contains("modelLibraryImagePlane"))
                                    {
                                        jigModel.InternalTags.Add("modelLibraryImagePlane");
                                    }

                                    Texture2D texture = imageAsset.Texture.UnityTexture;
                                    // Aspect ratio is width over height. A 1920x1080 image gives
                                    // about 1.78, so an element scaled (1, 1, 1) becomes (1.78, 1,
                                    // 1); a 1080x1920 image gives 0.5625 and narrows it. Only x
                                    // changes, relative to the current scale.
                                    float imageAspectRatio = (float)texture.width / texture.height;

                                    foreach (JigElement jigElement in JigSingleton<SelectionManager>.Instance.SelectedJigElements)
                                    {
                                        jigElement.Scale = new Vector3(jigElement.Scale.x * imageAspectRatio, jigElement.Scale.y, jigElement.Scale.z);

                                        if (jigElement is RenderedElement renderedElement)
                                        {
                                            // Clears any video set on the element earlier.
                                            renderedElement.SetVideo(null);
                                        }

                                        ClearDescriptionAndSpreadToAllStages(jigElement);
                                    }
                                }
                            });
                        }
                    });
                }
            });
        }

        /// <summary>
        /// Creates a text box. On success, it clears the description of the TextElement under the
        /// selected object and switches the toolbar to the text box tool. Analytics and closing the
        /// panel follow the CreateTextBox call and do not depend on its result.
        /// </summary>
        public void OnTextButtonClicked()
        {
            GameManager.ModelLoader.CreateTextBox((result) =>
            {
                if (!result)
                {
                    return;
                }

                GameObject element = JigSingleton<SelectionManager>.Instance.SelectedElement;
                TextElement textElement = element != null ? element.GetComponentInChildren<TextElement>() : null;
                if (textElement != null)
                {
                    textElement.SetDescription(string.Empty);
                }

                JigSingleton<UIController>.Instance.MainCanvasController.ToolBarController.SelectTextBoxTool();
            });

            JigAnalytics.LogAddTextBoxButtonClicked();

            SetVisible(false);
        }

        public void OnCADModelUploadButtonClicked()
        {
            SetVisible(false);

            JigSingleton<AccountManager>.Instance.ValidateStorageHasSpace((result, amountUsed, totalStorage) =>
            {
                if (result)
                {
                    _modelStoreController.OnImportModelButtonClicked();
                }
                else
                {
                    PopupErrorHelper.CreateTenantStorageErrorPopup(amountUsed, totalStorage);
                }
            });

            // The import timer starts as soon as the button is handled, whatever the storage check
            // reports.
            JigSingleton<GameManager>.Instance.StartImportButtonClickedTimer();
        }

        public void OnSaveModelButtonClicked()
        {
            // With nothing selected, the method does nothing at all, not even closing the panel.
            if (!JigSingleton<SelectionManager>.Instance.IsSomethingSelected)
            {
                return;
            }

            if (JigSingleton<HintManager>.Instance)
            {
                JigSingleton<HintManager>.Instance.Hide("saveModel");
            }

            SetVisible(false);

            // The element and its model are read before the storage check, and the save popup in
            // the callback is given this element.
            JigElement selectedElement = JigSingleton<SelectionManager>.Instance.SelectedElement.JigElement();
            JigModel jigModel = selectedElement.GetJigModel();

            JigSingleton<AccountManager>.Instance.ValidateStorageHasSpace((result, amountUsed, totalStorage) =>
            {
                if (result)
                {
                    // Show is called before Init, which receives the thumbnail camera and the
                    // element to save.
                    JigSingleton<UIController>.Instance.MainCanvasController.SaveModelPopup.Show();
                    JigSingleton<UIController>.Instance.MainCanvasController.SaveModelPopup.Init(JigSingleton<GameManager>.Instance.ModelThumbnailCamera, selectedElement);
                }
                else
                {
                    PopupErrorHelper.CreateTenantStorageErrorPopup(amountUsed, totalStorage);
                }
            });

            // Logged whether or not the storage check succeeds.
            JigAnalytics.LogTenantModelUploadButtonClicked(jigModel.FullFileName, jigModel.ModelName, JigSingleton<AccountManager>.Instance.CurrentTenantId);
        }

        public void OnDisabledSaveModelButtonClicked()
        {
            SetVisible(false);

            // Image, video or text selections get the objects-only warning; any other case gets
            // the select-whole-object popup.
            if (HasSelectedImageOrText())
            {
                ShowOnlyObjectsWarningPopup();
            }
            else
            {
                JigSingleton<UIController>.Instance.MainCanvasController.SelectWholeObjectPopup.Show();
            }
        }

        public void OnDisabledReplaceModelButtonClicked()
        {
            SetVisible(false);

            if (HasSelectedImageOrText())
            {
                ShowOnlyObjectsWarningPopup(isReplacing: true);
            }
            else
            {
                JigSingleton<UIController>.Instance.MainCanvasController.SelectWholeObjectPopup.Show();
            }
        }

        public void OnReplaceObjectButtonClicked()
        {
            SetVisible(false);
            // StartReplacing runs before the replace popup is shown.
            JigSingleton<GameManager>.Instance.StartReplacing();
            JigSingleton<UIController>.Instance.MainCanvasController.ReplaceObjectPopup.Show();
        }

        /// <summary>
        /// Any pointer-down on the orbit touch pad closes the menu.
        /// </summary>
        private void OnPointerDownEvent()
        {
            SetVisible(false);
        }

        /// <summary>
        /// Refreshes on enable so the buttons reflect selection changes made while the panel was
        /// disabled. Each subscription here is undone in OnDisable, so no handler stays attached to
        /// a disabled panel.
        /// </summary>
        private void OnEnable()
        {
            UpdateForCurrentSelection();
            bl_OrbitTouchPad.OnPointerDownEvent += OnPointerDownEvent;
            EventManager.StartListening(Events.ElementSelected, OnSelectionChanged);
            EventManager.StartListening(Events.ElementUnSelected, OnSelectionChanged);
        }

        private void OnDisable()
        {
            bl_OrbitTouchPad.OnPointerDownEvent -= OnPointerDownEvent;
            EventManager.StopListening(Events.ElementSelected, OnSelectionChanged);
            EventManager.StopListening(Events.ElementUnSelected, OnSelectionChanged);
        }

        /// <summary>
        /// Both selection and unselection events take this path; the event arguments are ignored.
        /// </summary>
        private void OnSelectionChanged(object arg0, object arg1)
        {
            UpdateForCurrentSelection();
        }
    }
}
