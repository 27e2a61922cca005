/*
 * Builds the texture panel for the current selection. SetUIForSelection walks each selected
 * element, expanding inner parents to their children, and takes the first rendered element as the
 * reference. It then either shows a blocking overlay or fills the diffuse, normal, RMA and extra
 * shader-texture rows through SetTextureCellUI, flagging a row as multiple when an element's
 * texture differs from the reference. Import handlers use a file picker or, for diffuse, an upload
 * popup that assigns a video asset on success and imports a local image on abort; remove handlers
 * clear textures on the selection and reset the row. The panel rebuilds on enable and on each
 * selection or stage event it listens to while enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using QuanoRen.Analytics;
using QuanoRen.Core;
using QuanoRen.Core.Data;
using QuanoRen.Extensions;
using QuanoRen.JigElements;
using QuanoRen.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace QuanoRen
{
    /// <summary>
    /// Keeps one widget row (image, name label, remove button, add icon) per fixed texture slot
    /// plus cells created at runtime for extra shader textures, and switches between a basic panel
    /// that mirrors only the diffuse slot and an advanced panel with every row.
    /// </summary>
    public class TexturePanelController : MonoBehaviour
    {
        [Header("Diffuse")]
        [SerializeField] private HorizontalLayoutGroup _diffuseLayout;
        [SerializeField] private RawImage _diffuseImage;
        [SerializeField] private TextMeshProUGUI _diffuseNameLabel;
        [SerializeField] private Button _diffuseRemoveButton;
        [SerializeField] private Image _diffuseLoadingImage;
        [SerializeField] private GameObject _diffuseAddIcon;

        [Header("Normal")]
        [SerializeField] private HorizontalLayoutGroup _normalLayout;
        [SerializeField] private RawImage _normalImage;
        [SerializeField] private TextMeshProUGUI _normalNameLabel;
        [SerializeField] private Button _normalRemoveButton;
        [SerializeField] private GameObject _normalAddIcon;

        [Header("RMA")]
        [SerializeField] private HorizontalLayoutGroup _rmaLayout;
        [SerializeField] private RawImage _rmaImage;
        [SerializeField] private TextMeshProUGUI _rmaNameLabel;
        [SerializeField] private Button _rmaRemoveButton;
        [SerializeField] private GameObject _rmaAddIcon;

        [Header("Special textures")]
        [SerializeField] private List<TextureCellController> _textureCells;

        [Header("")]
        [SerializeField] private JigUIButton _advancedTexturingButton;
        [SerializeField] private GameObject _nonEditableOverlay;
        [SerializeField] private TextMeshProUGUI _overlayLabel;
        [SerializeField] private GameObject _basicTexturePanel;
        [SerializeField] private RawImage _basicDiffuseImage;
        [SerializeField] private RectTransform _basicRemoveButtonRectTransform;
        [SerializeField] private Image _basicDiffuseLoadingImage;
        [SerializeField] private GameObject _basicDiffuseAddIcon;
        [SerializeField] private GameObject _advancedTexturePanel;
        [SerializeField] private GameObject _uploadPopupPrefab;
        [SerializeField] private GameObject _scrollViewContent;
        [SerializeField] private GameObject _textureCellPrefabIPhone;
        [SerializeField] private GameObject _textureCellPrefabIPad;
        /// <summary>
        /// Shown in a row's name label when it has no texture, or when the selected elements
        /// disagree on it.
        /// </summary>
        [SerializeField] private string _nameLabelsPlaceHolderText = "No texture";
        [SerializeField] private string _multiplePlaceHolderText = "Multiple textures";

        /// <summary>
        /// Overlay messages set by SetUIForSelection when the selection can't be textured; they
        /// hold TextMeshPro rich-text tags for bold, size and an inline sprite.
        /// </summary>
        private readonly string _standartMaterialRequiredText = "Please select the <b>Standard</b> material from the Material tab to use your own textures.";
        private readonly string _blueModeRequiredText = "Textures apply to an entire object. Please switch to <b>Object mode</b> (<size=125%><sprite name=\"Grouped\" color=#00FFF7></size>on the toolbar) to use your own textures.";
        private readonly string _multipleMaterialsSelectedText = "Objects selected have different materials.";
        /// <summary>
        /// Assigned when OnImportDiffuseButtonClicked instantiates the upload popup; while this
        /// holds a reference, that method returns at once.
        /// </summary>
        private QuanoRen.UI.TextureUploadPopupController _uploadPopupController;
        private string _lastUsedFolder;

        private void Awake()
        {
            // The basic panel's remove button is sized per device class: 80x80 on any iPhone,
            // 60x60 otherwise.
            var removeButtonSize = JigSingleton<GameManager>.Instance.AnyIPhone() ? 80 : 60;
            _basicRemoveButtonRectTransform.sizeDelta = new Vector2(removeButtonSize, removeButtonSize);

            _textureCells = new List<TextureCellController>();

            // On desktop the advanced button is hidden, and SetUIForSelection never switches
            // panels automatically there.
            if (JigSingleton<GameManager>.Instance.CurrentDevice == DeviceCategory.Desktop)
            {
                _advancedTexturingButton.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Resolves the four widgets for a texture type, the three fixed slots by literal key and
        /// any other type by a special cell's TextureType. It then shows either the empty or
        /// multiple state, or the texture cropped to a centred square. hasMultipleTexture true
        /// takes the empty branch even when a texture is passed, so that texture is not displayed.
        /// An unknown type logs an error and changes nothing. The diffuse slot also mirrors its
        /// state into the basic panel's image, add icon and remove button.
        /// </summary>
        private void SetTextureCellUI(string textureType, Texture2D texture, string description = "", bool hasMultipleTexture = false)
        {
            RawImage image;
            TextMeshProUGUI fileNameLabel;
            Button removeButton;
            GameObject addIcon;

            switch (textureType)
            {
                case "diffuse":
                    image = _diffuseImage;
                    fileNameLabel = _diffuseNameLabel;
                    removeButton = _diffuseRemoveButton;
                    addIcon = _diffuseAddIcon;
                    break;
                case "normal":
                    image = _normalImage;
                    fileNameLabel = _normalNameLabel;
                    removeButton = _normalRemoveButton;
                    addIcon = _normalAddIcon;
                    break;
                case "rma":
                    image = _rmaImage;
                    fileNameLabel = _rmaNameLabel;
                    removeButton = _rmaRemoveButton;
                    addIcon = _rmaAddIcon;
                    break;
                default:
                    // Returns the first cell whose type matches; SetUIForSelection adds at most
                    // one cell per property name, so one match is expected.
                    var specialTextureCell = _textureCells.FirstOrDefault(t => t.TextureType == textureType);
                    if (specialTextureCell != null)
                    {
                        image = specialTextureCell.Image;
                        fileNameLabel = specialTextureCell.FileNameLabel;
                        removeButton = specialTextureCell.RemoveButton;
                        addIcon = specialTextureCell.AddIcon;
                    }
                    else
                    {
                        Debug.LogError("Tried to set the UI for an unnexistent type of texture : (type of" + textureType + ")");
                        return;
                    }
                    break;
            }

            // True if any applicable element uses a material that supplies its own diffuse. Only
            // the diffuse branches read it, to keep the remove button disabled and the add icon
            // visible for such materials.
            var hasBuiltInDiffuse = SelectionManager.Instance.GetApplicableElementsInSelection().Any((e) => MaterialManager.Instance.MaterialHasBuiltInDiffuse(e.CurrentMaterialID));

            if (texture == null || hasMultipleTexture)
            {
                addIcon.SetActive(true);

                if (textureType == "diffuse")
                {
                    _basicDiffuseAddIcon.SetActive(true);
                    _basicDiffuseImage.enabled = false;
                    _basicRemoveButtonRectTransform.gameObject.SetActive(false);
                    // With no texture shown, the diffuse remove button is enabled only when the
                    // selection's textures differ and no material has a built-in diffuse; a single
                    // empty slot has nothing to remove.
                    removeButton.interactable = hasMultipleTexture && !hasBuiltInDiffuse;
                }
                else
                {
                    // Other slots allow removal only in the multiple state, where some elements do
                    // have a texture.
                    removeButton.interactable = hasMultipleTexture;
                }

                image.enabled = false;
                fileNameLabel.text = hasMultipleTexture ? _multiplePlaceHolderText : _nameLabelsPlaceHolderText;
            }
            else
            {
                // The uvRect shows the centred square of the image. A 200x100 texture gives ratio
                // 0.5 and uvRect (0.25, 0, 0.5, 1), the middle half horizontally. A 100x400
                // texture gives ratio 0.25 and uvRect (0, 0.375, 1, 0.25).
                float ratio;
                Rect uvRect;
                if (texture.width > texture.height)
                {
                    ratio = (float)texture.height / (float)texture.width;
                    uvRect = new Rect((1 - ratio) * 0.5f, 0, ratio, 1);
                }
                else
                {
                    ratio = (float)texture.width / (float)texture.height;
                    uvRect = new Rect(0, (1 - ratio) * 0.5f, 1, ratio);
                }

                if (textureType == "diffuse")
                {
                    _basicDiffuseImage.enabled = true;
                    _basicDiffuseImage.texture = texture;
                    _basicDiffuseImage.uvRect = uvRect;
                    // With a built-in diffuse the basic remove button is hidden and both add icons
                    // stay visible over the image.
                    _basicRemoveButtonRectTransform.gameObject.SetActive(!hasBuiltInDiffuse);
                    _basicDiffuseAddIcon.gameObject.SetActive(hasBuiltInDiffuse);
                    addIcon.gameObject.SetActive(hasBuiltInDiffuse);
                    removeButton.interactable = !hasBuiltInDiffuse;
                }
                else
                {
                    removeButton.interactable = true;
                    addIcon.gameObject.SetActive(false);
                }

                image.enabled = true;
                image.texture = texture;
                image.uvRect = uvRect;

                // Short API URLs are reduced to their last path segment, so the label shows a file
                // name rather than the whole address.
                if (ServerIOCore.IsShortJigApiUrl(description))
                {
                    description = System.IO.Path.GetFileName(description);
                }

                // The colour tag overrides the label's default colour for real file names; the
                // placeholder branch sets plain text.
                fileNameLabel.text = "<color=#3b3b3b>" + description;
            }
        }

        /// <summary>
        /// Chooses the iPhone or iPad prefab, parents it under the scroll view content, and wires
        /// the cell's buttons to the generic import and remove handlers through lambdas that
        /// capture this type.
        /// </summary>
        private void AddTextureCell(string type, string displayName)
        {
            var prefab = JigSingleton<GameManager>.Instance.AnyIPhone() ? _textureCellPrefabIPhone : _textureCellPrefabIPad;

            var textureCell = Instantiate(prefab, _scrollViewContent.transform).GetComponent<TextureCellController>();
            textureCell.SetForType(type, () => OnImportButtonClicked(type), () => OnRemoveButtonClicked(type), displayName);

            _textureCells.Add(textureCell);
        }

        /// <summary>
        /// Unity's Destroy takes effect at the end of the frame, so the old cells stay in the
        /// hierarchy until then, while the list is emptied at once.
        /// </summary>
        private void ClearSpecialTextureCells()
        {
            for (int i = _textureCells.Count - 1; i >= 0; i--)
            {
                Destroy(_textureCells[i].gameObject);
            }

            _textureCells.Clear();
        }

        /// <summary>
        /// Returns the panel to its default state before each rebuild: overlay hidden, all three
        /// fixed rows visible, no special cells. SetUIForSelection then hides rows or shows the
        /// overlay as the selection requires.
        /// </summary>
        private void ResetPanelUI()
        {
            _nonEditableOverlay.SetActive(false);

            _diffuseLayout.gameObject.SetActive(true);
            _normalLayout.gameObject.SetActive(true);
            _rmaLayout.gameObject.SetActive(true);

            ClearSpecialTextureCells();
        }

        /// <summary>
        /// Rebuilds every row from the selected elements. Each rendered element must share the
        /// reference's material ID and allow custom textures, or the overlay is shown and the
        /// method stops. Each element can hide a fixed row whose shader property it lacks and clear
        /// that row's identical flag. Rows are filled from the reference afterwards, in the
        /// multiple state where elements disagree.
        /// </summary>
        public void SetUIForSelection()
        {
            // With nothing selected the previous UI is kept as is; ResetPanelUI does not run.
            if (!SelectionManager.Instance.IsSomethingSelected)
            {
                return;
            }

            ResetPanelUI();

            var diffuseIsIdenticalInSelection = true;
            var normalIsIdenticalInSelection = true;
            var rmaIsIdenticalInSelection = true;

            // Set to the first rendered element met in selection order; every later element is
            // compared with it.
            RenderedElement reference = null;

            for (int i = 0; i < SelectionManager.Instance.SelectedElements.Count; i++)
            {
                var selectedElement = SelectionManager.Instance.SelectedElements[i];

                List<JigElement> elementList;

                // An inner parent contributes its children rather than itself, so only those
                // children are checked for material and textures.
                if (selectedElement.IsInnerParent())
                {
                    elementList = selectedElement.JigElement().GetChildren();
                }
                else
                {
                    elementList = new List<JigElement> { selectedElement.JigElement() };
                }

                foreach (var jigElement in elementList)
                {
                    if (jigElement is RenderedElement renderedElement)
                    {
                        if (reference == null)
                        {
                            reference = renderedElement;
                        }

                        var mat = renderedElement.Renderer.material;

                        // The first mismatching material stops the rebuild. The fixed rows stay
                        // reset but are not filled, and the overlay covers them.
                        if (renderedElement.CurrentMaterialID != reference.CurrentMaterialID)
                        {
                            _overlayLabel.text = _multipleMaterialsSelectedText;
                            _nonEditableOverlay.SetActive(true);
                            return;
                        }

                        if (!mat.AllowsCustomTextures())
                        {
                            _overlayLabel.text = _standartMaterialRequiredText;
                            _nonEditableOverlay.SetActive(true);
                            return;
                        }

                        // Once a row is hidden no later element turns it back on, so a row is
                        // shown only if every checked element's shader has that property.
                        if (!mat.HasProperty("_MainTex"))
                        {
                            _diffuseLayout.gameObject.SetActive(false);
                        }

                        if (!mat.HasProperty("_BumpMap"))
                        {
                            _normalLayout.gameObject.SetActive(false);
                        }

                        if (!mat.HasProperty("_MetallicGlossMap"))
                        {
                            _rmaLayout.gameObject.SetActive(false);
                        }

                        // this is a test for additional maps
                        if (AccountManager.Instance.IsQuanoRenStaff)
                        {
                            // Each texture-typed shader property other than the three fixed slots
                            // gets one cell; the Any check stops a second cell when several
                            // elements share the shader.
                            var nonStandardTextures = mat.GetShaderProperties(false, false, UnityEngine.Rendering.ShaderPropertyType.Texture);
                            foreach (var property in nonStandardTextures)
                            {
                                if (property.Name != "_MainTex"
                                    && property.Name != "_BumpMap"
                                    && property.Name != "_MetallicGlossMap"
                                    && !_textureCells.Any(c => c.TextureType == property.Name))
                                {
                                    AddTextureCell(property.Name, property.Description);
                                }
                            }
                        }

                        // The reference is never compared with itself, so the identical flags
                        // start true and can only turn false.
                        if (renderedElement != reference)
                        {
                            if (!renderedElement.HasSameTextureAs(reference, "diffuse"))
                            {
                                diffuseIsIdenticalInSelection = false;
                            }

                            if (!renderedElement.HasSameTextureAs(reference, "normal"))
                            {
                                normalIsIdenticalInSelection = false;
                            }

                            if (!renderedElement.HasSameTextureAs(reference, "rma"))
                            {
                                rmaIsIdenticalInSelection = false;
                            }
                        }

                        foreach (var textureCell in _textureCells)
                        {
                            // For the reference the flag is set from its own comparison, dropping
                            // any earlier value. For each later element it stays true only if it
                            // was true and this element also matches. With A as reference, B
                            // matching and C differing, the flag goes true, true, false.
                            textureCell.SameTexture = (renderedElement == reference || textureCell.SameTexture) && renderedElement.HasSameTextureAs(reference, textureCell.TextureType);
                        }
                    }
                }
            }

            // No rendered element anywhere in the selection: the panel stays in its reset state.
            if (reference == null)
                return;

            // The returned value is not used here.
            reference.GetJigModel();
            if (diffuseIsIdenticalInSelection)
            {
                // A video diffuse shows the placeholder texture with the loading spinner, then the
                // asset's thumbnail, either at once if present or when the thumbnail event fires.
                if (reference.HasVideo)
                {
                    var url = reference.Video.GetUrl();

                    SetTextureCellUI("diffuse", VideoManager.Instance.VideoPlaceholderTexture, url);
                    SetDiffuseLoading (true);

                    var asset = reference.Video.GetJigAsset ();
                    if (asset.Thumbnail == null)
                    {
                        // The handler is declared as null first so the lambda can refer to itself
                        // and unsubscribe on its first call, running only once per subscription.
                        JigAsset.ThumbnailSetCallback onThumbnailSet = null;
                        onThumbnailSet = (sender, texture) => {
                            asset.OnThumbnailSet -= onThumbnailSet;

                            SetTextureCellUI ("diffuse", texture, url);
                            SetDiffuseLoading (false);
                        };
                        asset.OnThumbnailSet += onThumbnailSet;
                    }
                    else
                    {
                        SetTextureCellUI ("diffuse", asset.Thumbnail, url);
                        SetDiffuseLoading (false);
                    }
                }
                else
                {
                    SetDiffuseLoading (false);
                    // Both null-conditional calls give null when there is no diffuse, which takes
                    // the empty branch of SetTextureCellUI.
                    SetTextureCellUI("diffuse", reference.GetDiffuseTexture()?.UnityTexture, reference.GetDiffuseTexture()?.FileName);
                }
            }
            else
            {
                // Passing true shows the multiple placeholder; the reference texture passed here
                // is not displayed.
                SetTextureCellUI("diffuse", reference.GetDiffuseTexture()?.UnityTexture, reference.GetDiffuseTexture()?.FileName ?? "", true);
            }

            SetTextureCellUI("normal", reference.GetNormalTexture()?.UnityTexture, reference.GetNormalTexture()?.FileName ?? "", !normalIsIdenticalInSelection);
            SetTextureCellUI("rma", reference.GetRmaTexture()?.UnityTexture, reference.GetRmaTexture()?.FileName ?? "", !rmaIsIdenticalInSelection);

            foreach (var textureCell in _textureCells)
            {
                var texture = reference.GetTextureOfType(textureCell.TextureType);
                // The key comes from the returned texture when there is one, otherwise from the
                // cell, so SetTextureCellUI can always find the row.
                SetTextureCellUI(texture?.TextureType ?? textureCell.TextureType, texture?.UnityTexture, texture?.FileName ?? "", !textureCell.SameTexture);
            }

            // On tablets and phones the advanced panel opens when normal or RMA differ or exist,
            // or when any special cell differs; a diffuse alone leaves the basic panel as it is.
            if (JigSingleton<GameManager>.Instance.CurrentDevice != DeviceCategory.Desktop)
            {
                if (!normalIsIdenticalInSelection
                    || !rmaIsIdenticalInSelection
                    || reference.GetRmaTexture() != null
                    || reference.GetNormalTexture() != null
                    || _textureCells.Any(t => t.SameTexture == false))
                {
                    OnAdvancedTexturingButtonClicked();
                }
            }
        }

        /// <summary>
        /// Both the basic and advanced diffuse spinners are driven together; turning off hides them
        /// and kills their DOTween tweens so no animation keeps running on the hidden transforms.
        /// </summary>
        private void SetDiffuseLoading(bool isOn)
        {
            if (isOn)
            {
                _basicDiffuseLoadingImage.gameObject.SetActive(true);
                _diffuseLoadingImage.gameObject.SetActive(true);
                _basicDiffuseLoadingImage.rectTransform.DoLoadingAnimation();
                _diffuseLoadingImage.rectTransform.DoLoadingAnimation();
            }
            else
            {
                _basicDiffuseLoadingImage.gameObject.SetActive(false);
                _diffuseLoadingImage.gameObject.SetActive(false);
                _basicDiffuseLoadingImage.rectTransform.DOKill();
                _diffuseLoadingImage.rectTransform.DOKill();
            }
        }

        /// <summary>
        /// Opens the upload popup with two callbacks. On success it creates or reuses a video
        /// asset, sets it on each selected rendered element and shows its thumbnail. On abort with
        /// an image path it imports that file as a local diffuse texture.
        /// </summary>
        public void OnImportDiffuseButtonClicked()
        {
            if (_uploadPopupController != null)
                return;

            // Parented under the main canvas and moved to the last sibling so it draws above the
            // other UI.
            _uploadPopupController = Instantiate(_uploadPopupPrefab, UIController.Instance.MainCanvasController.transform)
                .GetComponent<QuanoRen.UI.TextureUploadPopupController>();
            _uploadPopupController.transform.SetAsLastSibling ();
            _uploadPopupController.Show((url, originalFilename, originalFileSize, assetFileID, languageTag) => {
                // A missing original file name falls back to the URL for the label.
                if (string.IsNullOrEmpty(originalFilename))
                    originalFilename = url;

                // show the video placeholder in the UI
                SetTextureCellUI("diffuse", VideoManager.Instance.VideoPlaceholderTexture, originalFilename);
                UIController.Instance.MainCanvasController.WorkspaceController.PropertiesPanel.RefreshMaterialProperties();

                // With no language tag the asset is looked up under the document's default
                // language index instead.
                var asset = string.IsNullOrEmpty(languageTag)
                    ? DataManager.Instance.JigData.JigAssets.GetOrCreateVideoAsset(url, DataManager.Instance.JigData.JigMetaData.DefaultLanguageIndex, assetFileID)
                    : DataManager.Instance.JigData.JigAssets.GetOrCreateVideoAsset(url, languageTag, assetFileID);

                // set the element texture reference
                foreach(JigElement element in SelectionManager.Instance.SelectedJigElements) {
                    if(element is RenderedElement rendered)
                        rendered.SetVideo (new JigVideoAsset(asset.UID));
                }

                // use the thumbnail immediatelly
                if (asset.Thumbnail == null)
                {
                    // The spinner stays on until the thumbnail arrives; the self-removing handler
                    // then swaps in the thumbnail and refreshes the properties panel.
                    SetDiffuseLoading (true);
                    JigAsset.ThumbnailSetCallback onThumbnailSet = null;
                    onThumbnailSet = (sender, texture) => {
                        asset.OnThumbnailSet -= onThumbnailSet;

                        SetDiffuseLoading (false);

                        // update the UI
                        SetTextureCellUI("diffuse", texture, originalFilename);
                        UIController.Instance.MainCanvasController.WorkspaceController.PropertiesPanel.RefreshMaterialProperties();
                    };
                    asset.OnThumbnailSet += onThumbnailSet;
                }
                else
                {
                    SetTextureCellUI("diffuse", asset.Thumbnail, originalFilename);
                    UIController.Instance.MainCanvasController.WorkspaceController.PropertiesPanel.RefreshMaterialProperties();
                }
            }, (imagePath, textureBytes) => {
                // fallback behaviour if the upload popup is aborted -> import the image as local texture file
                if (!string.IsNullOrEmpty (imagePath))
                {
                    // An empty path ends the abort callback without importing anything.
                    JigSingleton<TextureManagerWorkshop>.Instance.ImportLocalTexture(
                        new List<string> { imagePath }, "diffuse", textureBytes,
                        result =>
                        {
                            // Only a result with no error changes elements or UI; a failed import
                            // leaves both as they were.
                            if (result.Error.IsNullOrEmpty())
                            {
                                // delete the video texture
                                foreach (var jigElement in SelectionManager.Instance.SelectedJigElements)
                                {
                                    if (jigElement == null)
                                        continue;

                                    if (jigElement is RenderedElement renderedElement)
                                    {
                                        renderedElement.SetVideo (null, false);
                                    }
                                }

                                // The row shows the imported file once videos have been cleared
                                // from the selection.
                                SetTextureCellUI("diffuse", result.Texture.UnityTexture, result.Texture.FileName);
                                UIController.Instance.MainCanvasController.WorkspaceController.PropertiesPanel.RefreshMaterialProperties();
                            }
                        });
                }
            });
        }

        /// <summary>
        /// Picks a file for the normal slot; on success it updates the row, refreshes the
        /// properties panel and logs the name and extension separately, for example "brick.png" as
        /// "brick" and ".png".
        /// </summary>
        public void OnImportNormalButtonClicked()
        {
            JigSingleton<TextureManagerWorkshop>.Instance.PickTextureFile("normal", result => {
                if (result.Error.IsNullOrEmpty())
                {
                    SetTextureCellUI("normal", result.Texture.UnityTexture, result.Texture.FileName);
                    UIController.Instance.MainCanvasController.WorkspaceController.PropertiesPanel.RefreshMaterialProperties();
                    JigAnalytics.LogOwnImageLoaded(System.IO.Path.GetFileNameWithoutExtension(result.Texture.FileName), System.IO.Path.GetExtension(result.Texture.FileName), "FileSystem");
                }
            });
        }

        /// <summary>
        /// Same flow as the normal slot, for the RMA slot: update the row and log analytics on
        /// success.
        /// </summary>
        public void OnImportRMAButtonClicked()
        {
            JigSingleton<TextureManagerWorkshop>.Instance.PickTextureFile("rma", result => {
                if (result.Error.IsNullOrEmpty())
                {
                    SetTextureCellUI("rma", result.Texture.UnityTexture, result.Texture.FileName);
                    JigAnalytics.LogOwnImageLoaded(System.IO.Path.GetFileNameWithoutExtension(result.Texture.FileName), System.IO.Path.GetExtension(result.Texture.FileName), "FileSystem");
                }
            });
        }

        /// <summary>
        /// Generic import used by the special cells, whose lambdas pass their shader property name
        /// as the type.
        /// </summary>
        public void OnImportButtonClicked(string type)
        {
            JigSingleton<TextureManagerWorkshop>.Instance.PickTextureFile(type, result => {
                if (result.Error.IsNullOrEmpty())
                {
                    SetTextureCellUI(type, result.Texture.UnityTexture, result.Texture.FileName);
                    UIController.Instance.MainCanvasController.WorkspaceController.PropertiesPanel.RefreshMaterialProperties();
                    JigAnalytics.LogOwnImageLoaded(System.IO.Path.GetFileNameWithoutExtension(result.Texture.FileName), System.IO.Path.GetExtension(result.Texture.FileName), "FileSystem");
                }
            });
        }

        /// <summary>
        /// Stops the diffuse spinner, then removes the diffuse texture from each selected rendered
        /// element. The row is reset once per rendered element and stays unchanged if there are
        /// none.
        /// </summary>
        public void OnRemoveDiffuseButtonClicked()
        {
            SetDiffuseLoading (false);

            foreach (var jigElement in SelectionManager.Instance.SelectedJigElements)
            {
                if (jigElement == null)
                    continue;

                if (jigElement is RenderedElement renderedElement)
                {
                    renderedElement.RemoveTexture(JigTextureType.JigToShader("diffuse"), true, false, true);
                    SetTextureCellUI("diffuse", null);
                }
            }

            UIController.Instance.MainCanvasController.WorkspaceController.PropertiesPanel.RefreshMaterialProperties();
        }

        /// <summary>
        /// Resets the row first, then has the texture manager remove the normal map from the
        /// selected elements.
        /// </summary>
        public void OnRemoveNormalButtonClicked()
        {
            SetTextureCellUI("normal", null);
            JigSingleton<TextureManagerWorkshop>.Instance.RemoveTextureForSelectedElements(JigTextureType.JigToShader("normal"));
        }

        public void OnRemoveRMAButtonClicked()
        {
            SetTextureCellUI("rma", null);
            JigSingleton<TextureManagerWorkshop>.Instance.RemoveTextureForSelectedElements(JigTextureType.JigToShader("rma"));
        }

        /// <summary>
        /// Generic removal for special cells: clears the row, removes the texture from the
        /// selection, then refreshes the properties panel.
        /// </summary>
        public void OnRemoveButtonClicked(string type)
        {
            SetTextureCellUI(type, null);
            JigSingleton<TextureManagerWorkshop>.Instance.RemoveTextureForSelectedElements(JigTextureType.JigToShader(type));
            UIController.Instance.MainCanvasController.WorkspaceController.PropertiesPanel.RefreshMaterialProperties();
        }

        /// <summary>
        /// Shows only the basic diffuse panel; the advanced rows keep their state while hidden.
        /// </summary>
        public void OnBasicTexturingButtonClicked()
        {
            _basicTexturePanel.SetActive(true);
            _advancedTexturePanel.SetActive(false);
        }

        /// <summary>
        /// Also called from SetUIForSelection to open the advanced panel when non-diffuse textures
        /// are present or differ.
        /// </summary>
        public void OnAdvancedTexturingButtonClicked()
        {
            _basicTexturePanel.SetActive(false);
            _advancedTexturePanel.SetActive(true);
        }

        /// <summary>
        /// Rebuilds first so the panel is current when shown, then subscribes; OnDisable removes
        /// the same three handlers, so each enable adds one registration.
        /// </summary>
        private void OnEnable()
        {
            SetUIForSelection();
            EventManager.StartListening(Events.ElementSelected, OnSelectionChanged);
            EventManager.StartListening(Events.ElementUnSelected, OnSelectionChanged);
            EventManager.StartListening(Events.StageChanged, OnStageChanged);
        }

        private void OnDisable()
        {
            // Stops the spinner so its tweens don't keep running while the panel is disabled.
            SetDiffuseLoading (false);

            EventManager.StopListening(Events.ElementSelected, OnSelectionChanged);
            EventManager.StopListening(Events.ElementUnSelected, OnSelectionChanged);
            EventManager.StopListening(Events.StageChanged, OnStageChanged);
        }

        /// <summary>
        /// Selection and unselection both trigger a full rebuild; the event arguments are not read.
        /// </summary>
        private void OnSelectionChanged(object arg0, object arg1)
        {
            SetUIForSelection();
        }

        /// <summary>
        /// A stage change also triggers a full rebuild from the current selection.
        /// </summary>
        private void OnStageChanged(object arg0, object arg1)
        {
            SetUIForSelection();
        }
    }
}
