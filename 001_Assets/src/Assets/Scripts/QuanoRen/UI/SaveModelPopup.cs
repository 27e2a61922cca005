/*
 * Runs the popup that saves the selected scene model to a model library, with an optional rendered
 * thumbnail and category. Init disables the main camera orbit and gizmos, Show resets the category
 * and fills the dropdown, and OnDisable restores everything Init and the thumbnail camera changed.
 * The add-thumbnail button turns on a second orbit camera that renders into a RenderTexture. On
 * save, that texture is copied into a fixed-size PNG. The library for the chosen visibility is
 * then downloaded and searched by MD5. A match asks whether to replace the entry or save a copy,
 * and storage and permission checks gate each upload.
 */
using Boomlagoon.JSON;
using DG.Tweening;
using frame8.Logic.Misc.Other.Extensions;
using QuanoRen.Core.UI;
using QuanoRen.Library;
using QuanoRen.UIToolkit;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class SaveModelPopupController : PopupBase
    {
        #region Variables

        /// <summary>
        /// Final thumbnail size in pixels. The render texture takes the width, and its height
        /// follows from the aspect ratio, so the leftover rows are padded white.
        /// </summary>
        [SerializeField] private Vector2Int _thumbnailTotalSize = new Vector2Int(320, 287);

        [Header("Specific:")]
        [SerializeField] private TMPro.TextMeshProUGUI _saveButtonLabel;
        [SerializeField] private Image _saveButtonImage;
        [SerializeField] private JigUIInputField _modelNameInputfield;
        [SerializeField] private SimpleDropdown _tenantCategoryDropdown;

        [Header("Thumbnail")]
        [SerializeField] private RawImage _thumbnailImage;
        [SerializeField] private bl_OrbitTouchPad _touchPadArea;
        [SerializeField] private JigButton AddThumbnailButton;
        [SerializeField] private JigButton RemoveThumbnailButton;
        [SerializeField] private AspectRatioFitter _thumbnailRatioFitter;
        [SerializeField] private float _thumbnailMargin;
        [SerializeField] private GameObject _shadowPlane;

        RenderTexture _renderTexture;
        JigElement _targetElement;
        JigModel _targetJigModel;
        bl_CameraOrbit _renderCamera;
        /// <summary>
        /// Null until the user picks from the dropdown, and -1 after picking "No category".
        /// SaveModel receives -1 in both cases, which leaves the entry without categories.
        /// </summary>
        int? _selectedCategoryId;

        #endregion Variables

        #region Show/Hide

        public override void Show()
        {
            base.Show();
            // Clears the previous session's choice, and the dropdown is reset without firing
            // OnCategoryDropdownValueChanged, so the two stay in agreement.
            _selectedCategoryId = null;
            if(_tenantCategoryDropdown != null)
            {
                _tenantCategoryDropdown.SetValueWithoutNotify(-1);
            }
            PopulateCategoryDropdown();
        }

        /// <summary>
        /// Returns false when the camera or target is missing, or the target has no model; callers
        /// should not show the popup in that case. The main-camera and gizmo changes made before
        /// the model check are undone in OnDisable.
        /// </summary>
        public bool Init(bl_CameraOrbit renderCamera, JigElement target)
        {
            if (renderCamera == null || target == null)
                return false;

            // This prevents the user from orbiting around while taking the shot
            JigSingleton<GameManager>.Instance.CameraOrbit.enabled = false;
            JigSingleton<GizmoManager>.Instance.gameObject.SetActive(false);
            // Each Init starts with no thumbnail: only the add button is shown, and the render
            // camera stays off until it is pressed.
            AddThumbnailButton.gameObject.SetActive(true);
            RemoveThumbnailButton.gameObject.SetActive(false);

            _targetElement = target;
            _targetJigModel = _targetElement.GetJigModel();
            _renderCamera = renderCamera;

            if (_targetJigModel == null)
                return false;

            _modelNameInputfield.SetTextWithoutNotify(_targetJigModel.ModelName);
            return true;
        }

        #endregion Show/Hide

        #region Unity Methods

        private void Update()
        {
            // Zoom on the thumbnail camera follows the pointer, so scrolling elsewhere in the
            // popup does not zoom the preview.
            if (_renderCamera != null && _renderCamera.gameObject.activeInHierarchy)
            {
                _renderCamera.ZoomEnabled = _touchPadArea.IsPointerInside;
            }
        }

        void EnableThumbnailCamera()
        {
            _renderCamera.gameObject.SetActive(true);
            _renderCamera.Interact = true;
            _shadowPlane.SetActive(true);
            // Moves the model onto the thumbnail layer while it is previewed.
            // DisableThumbnailCamera puts it back on the normal element layer.
            _targetElement.gameObject.SetLayerRecursively(LayerMask.NameToLayer("ModelThumbnail"));

            // Fitting waits one frame inside the coroutine, after the camera has just been
            // activated.
            StartCoroutine(CRSetCameraToFitModel(_targetElement.gameObject));

            _touchPadArea.SetTargetCamera(_renderCamera);

            // _renderTexture doesn't exist after resetting model thumbnail.
            if (_renderTexture == null)
            {
                // Created lazily because DisableThumbnailCamera releases and nulls it. Example:
                // width 320 with aspect 1.25 gives a 320x256 texture with a 24-bit depth buffer
                // and 8x antialiasing.
                _renderTexture = new RenderTexture(_thumbnailTotalSize.x, (int)(_thumbnailTotalSize.x / _thumbnailRatioFitter.aspectRatio), 24);
                _renderTexture.antiAliasing = 8;
                _renderTexture.mipMapBias = -.5f;
                _renderTexture.anisoLevel = 9;
                _renderTexture.filterMode = FilterMode.Trilinear;
                _renderCamera.Camera.targetTexture = _renderTexture;

                // The camera and the popup image share this one texture, so the preview shows
                // exactly what SaveModel will capture.
                _thumbnailImage.texture = _renderTexture;
            }
        }

        /// <summary>
        /// Every step is null-guarded because OnDisable calls this even when Init failed or no
        /// thumbnail was ever added. It leaves the camera inactive, which SaveModel reads as "no
        /// thumbnail".
        /// </summary>
        void DisableThumbnailCamera()
        {
            if (_targetElement != null)
                _targetElement.gameObject.SetLayerRecursively(LayerMask.NameToLayer("JigElement"));

            if (_renderCamera != null)
            {
                _renderCamera.Interact = false;
                _renderCamera.ZoomEnabled = true;
                _renderCamera.gameObject.SetActive(false);
            }

            if (_renderTexture != null)
            {
                _renderTexture.Release();
                _renderTexture = null;
            }

            if (_shadowPlane != null)
                _shadowPlane.SetActive(false);
        }

        IEnumerator CRSetCameraToFitModel(GameObject target)
        {
            yield return null;
            // Starts from the main camera's current orbit, so the thumbnail view matches what the
            // user was looking at before fitting.
            _renderCamera.SetCameraPositionImmediate(JigSingleton<GameManager>.Instance.MainCamera.GetComponent<bl_CameraOrbit>());
            JigSingleton<GameManager>.Instance.FitModelToCamera(_renderCamera, new List<GameObject>() { target },false, false, _thumbnailMargin);
            // Matches the projection to the texture's shape so the fitted framing is not stretched
            // when rendered into it.
            _renderCamera.Camera.aspect = _thumbnailRatioFitter.aspectRatio;
        }


        #endregion Unity Methods


        #region Popup Model Methods

        void SetLoading(bool isLoading)
        {
            // Stops any running spinner tween on the button image before starting or stopping one,
            // so animations never stack.
            DOTween.Kill(_saveButtonImage.rectTransform, false);
            // Blocks all popup input while saving so the save button cannot be pressed again
            // mid-request.
            _canvasGroup.interactable = !isLoading;

            _saveButtonImage.gameObject.SetActive(isLoading);
            if (isLoading)
            {
                _saveButtonImage.rectTransform.DoLoadingAnimation();
                _saveButtonLabel.text = "Saving...";
            }
            else
                _saveButtonLabel.text = "Save";

        }

        /// <summary>
        /// Composes the final thumbnail by padding the camera render into the fixed total size.
        /// Example: 287 total rows and a 256-row render give offset 31, so rows 0 through 30 are
        /// white and the render is copied starting at row 31. The caller owns the returned texture
        /// and must destroy it.
        /// </summary>
        private Texture2D SetThumbnailTexture()
        {
            Texture2D totalTexture = new Texture2D(_thumbnailTotalSize.x, _thumbnailTotalSize.y, TextureFormat.RGB24, false);

            int offset = totalTexture.height - _renderTexture.height;
            // Sets top rows to white color
            for (int y = 0; y < offset; y++)
            {
                for (int x = 0; x < totalTexture.width; x++)
                {
                    totalTexture.SetPixel(x, y, Color.white);
                }
            }

            var previousTarget = RenderTexture.active;
            // ReadPixels reads from the active render target, so the camera texture is made active
            // and the previous target is restored afterwards.
            RenderTexture.active = _renderTexture;

            totalTexture.ReadPixels(new Rect(0, 0, _renderTexture.width, _renderTexture.height), 0, offset);
            totalTexture.Apply();

            RenderTexture.active = previousTarget;
            return totalTexture;
        }

        /// <summary>
        /// A negative categoryId means no category. Visibility names the library that is searched
        /// and uploaded to. The UI stays locked until the library download answers.
        /// </summary>
        private void SaveModel(int categoryId, string visibility)
        {
            byte[] bytes = null;

            // The thumbnail is captured only while the render camera is active, that is, after the
            // user pressed add thumbnail. Otherwise the entry is sent with null thumbnail bytes.
            if (_renderCamera.gameObject.activeInHierarchy)
            {
                Texture2D rt = SetThumbnailTexture();
                bytes = rt.EncodeToPNG();
                // The PNG bytes are already copied out, so the temporary texture is destroyed to
                // free its memory.
                Destroy(rt);
            }

            EntryInfo entryInfo = new EntryInfo
            {
                DisplayName = _modelNameInputfield.text.RemoveControlCharactersForJson(),
                ThumbnailBytes = bytes
            };

            if(categoryId >= 0)
            {
                entryInfo.Categories = new List<int>() { categoryId };
            }

            SetLoading(true);

            JigSingleton<ServerManager>.Instance.DownloadTenantModelLibrary(visibility, (JSONObject modelList) =>
            {
                SetLoading(false);
                // A null response or one without a Models array is treated as a failed save
                // further down.
                JSONArray models = modelList?.GetArray("Models");
                if (models != null)
                {
                    LibraryEntry<LibraryModel> matchingEntry = null;
                    foreach (JSONValue entry in models)
                    {
                        var existingEntry = JigUtilities.TryFromJson<LibraryEntry<LibraryModel>>(entry.ToString());
                        // Duplicates are found by model hash. An empty or null local hash never
                        // matches, so such models are always uploaded as new entries.
                        if (existingEntry?.Item?.md5 == _targetJigModel.Md5 && !_targetJigModel.Md5.IsNullOrEmpty())
                        {
                            matchingEntry = existingEntry;
                            break;
                        }
                    }

                    if (matchingEntry != null)
                    {
                        JigSingleton<UIManager>.Instance.ShowPopup("Replace existing object?",
                            $"<b>You already have this 3D object in your library ({matchingEntry.DisplayName})\n" +
                            $"\nDo you want to replace it?</b>" +
                            $"\n\nYour library will be updated, but existing Jigs will remain unchanged.", PopupType.None, true, new PopupButton[2]
                        {
                            PopupButton.Secondary("Save a copy", () => // This button allows you to save a copy of the existing model.
                            {
                                // Saving a copy needs add permission plus enough tenant storage
                                // for the model's byte size. The popup hides only after the upload
                                // has started.
                                if (JigSingleton<AccountManager>.Instance.AddLibraryModelAllowed)
                                {
                                    long predictedByteTotal = _targetJigModel.GetJigModelUsedBytes();
                                    JigSingleton<AccountManager>.Instance.ValidateCanStoreFileBytes(
                                        predictedByteTotal,
                                        delegate (bool result, int amountUsed, int totalStorage)
                                        {
                                            if (result)
                                            {
                                                ModelUploader.UploadModel(_targetJigModel, visibility, entryInfo, false, ModelUploadedCallback, ThumbnailUploadedCallback);
                                                Hide();
                                            }
                                            else
                                            {
                                                PopupErrorHelper.CreateTenantStorageErrorPopup(amountUsed, totalStorage, predictedByteTotal);
                                            }
                                        });
                                }
                                else
                                    AlertManager.ShowNativeAlert("Oops!", "You don't have permission to add objects to your team's library.", null, null, null, null, false);
                            }),
                            PopupButton.Primary("Replace", () =>  // This button allows you to replace the existing model.
                            {
                                if (JigSingleton<AccountManager>.Instance.EditLibraryModelAllowed)
                                {
                                    // By passing in our existing entry, we replace the model in that entry
                                    entryInfo.ExistingEntry = matchingEntry;
                                    ModelUploader.UploadModel(_targetJigModel, visibility, entryInfo, true, ModelUploadedCallback, ThumbnailUploadedCallback);
                                    Hide();
                                }
                                else
                                    AlertManager.ShowNativeAlert("Oops!", "You don't have permission to update this object. Would you like to save a copy instead?", null, null, null, null, false);
                            })
                        }
                        );
                    }
                    else
                    {
                        // A model not yet in the library follows the same storage check as "Save a
                        // copy".
                        long predictedByteTotal = _targetJigModel.GetJigModelUsedBytes();
                        JigSingleton<AccountManager>.Instance.ValidateCanStoreFileBytes(
                            predictedByteTotal,
                            delegate (bool result, int amountUsed, int totalStorage)
                            {
                                if (result)
                                {
                                    ModelUploader.UploadModel(_targetJigModel, visibility, entryInfo, false, ModelUploadedCallback, ThumbnailUploadedCallback);
                                    Hide();
                                }
                                else
                                {
                                    PopupErrorHelper.CreateTenantStorageErrorPopup(amountUsed, totalStorage, predictedByteTotal);
                                }
                            });
                    }
                }
                else
                {
                    // Reports a failed save, which shows the connection alert and hides the popup.
                    ModelUploadedCallback(false, false);
                }
                return;
            });
        }

        #endregion Popup Model Methods


        #region Callbak Methods

        public void OnAddThumbnailButtonClicked()
        {
            EnableThumbnailCamera();

            AddThumbnailButton.gameObject.SetActive(false);
            RemoveThumbnailButton.gameObject.SetActive(true);
        }

        public void OnRemoveThumbnailButtonClicked()
        {
            DisableThumbnailCamera();

            AddThumbnailButton.gameObject.SetActive(true);
            RemoveThumbnailButton.gameObject.SetActive(false);
        }

        public void OnCancelButtonClicked()
        {
            Hide();
        }

        /// <summary>
        /// Checks run in order: a missing target closes the popup, an empty name shows the field
        /// error and keeps the popup open, and a missing model closes it.
        /// </summary>
        public void OnSaveButtonClicked()
        {
            if (_targetElement == null)
            {
                Hide();
                return;
            }

            if (string.IsNullOrEmpty(_modelNameInputfield.text))
            {
                _modelNameInputfield.ShowErrorState(true);
                return;
            }

            if (_targetJigModel == null)
            {
                Hide();
                return;
            }

            // Staff choose the library. The public path uses a fixed category id and ignores the
            // dropdown choice.
            if (JigSingleton<AccountManager>.Instance.IsQuanoRenStaff)
            {
                JigSingleton<UIManager>.Instance.ShowPopup("Public or team library?",
                "(Staff) Do you want to upload this model to the public library? Or to our private team library?", 
                PopupType.None, 
                true, 
                new PopupButton[2]
                {
                    PopupButton.Secondary("Team library", () => {SaveModel(_selectedCategoryId ?? -1, "tenant");}), 
                    PopupButton.Primary("Public library", () => {SaveModel(9999, "public"); })
                });
            }
            else
            {
                SaveModel(_selectedCategoryId ?? -1, "tenant");
            }
        }

        #endregion Callbak Methods


        #region Misc Methods
        /// <summary>
        /// Called by the uploader when the model upload finishes. A successful upload without a
        /// thumbnail refreshes the library at once. With a thumbnail, the refresh waits for
        /// ThumbnailUploadedCallback, so the tile appears with its image. The popup hides in every
        /// case.
        /// </summary>
        void ModelUploadedCallback(bool success, bool hasThumbnail)
        {
            if (!success)
            {
                AlertManager.ShowNativeAlert("Oops!", "There was a problem while trying to save your model, please check your internet connection and try again.\n", null, null, null, null, true);
            }
            else
            {
                if (!hasThumbnail)
                    RefreshTenantModelLibrary();
            }
            Hide();
        }

        void ThumbnailUploadedCallback(bool success)
        {
            if (success)
            {
                RefreshTenantModelLibrary();
            }
        }

        void RefreshTenantModelLibrary()
        {
            // Reloads the tenant library at the category the store panel currently shows, so the
            // new entry appears without changing the user's view.
            var controller = JigSingleton<UIController>.Instance.MainCanvasController.ModelStorePanelController;
            controller.LoadModelLibrary(
                    ModelStorePanelController.LibraryTypes.TenantLibrary,
                    controller.GetCurrentCategoryIndex(ModelStorePanelController.LibraryTypes.TenantLibrary));
        }

        private void PopulateCategoryDropdown()
        {
            var controller = JigSingleton<UIController>.Instance.MainCanvasController.ModelStorePanelController;

            if (_tenantCategoryDropdown == null)
                return;

            // Without categories the dropdown is hidden, so the selection stays null and saving
            // sends no category.
            if (controller.TenantLibraryCategoryList == null || controller.TenantLibraryCategoryList.Categories.IsNullOrEmpty())
            {
                _tenantCategoryDropdown.gameObject.SetActive(false);
                return;
            }
                
            _tenantCategoryDropdown.gameObject.SetActive(true);
            _tenantCategoryDropdown.JigOptions = new SimpleDropdownOptionList(new SimpleDropDownOption[] { });
            // Option 0 is always "No category", which shifts every category down by one index.
            // OnCategoryDropdownValueChanged relies on this offset.
            _tenantCategoryDropdown.JigOptions.Add(new SimpleDropDownOption("No category", null));

            foreach (var category in controller.TenantLibraryCategoryList.Categories)
            {
                _tenantCategoryDropdown.JigOptions.Add(new SimpleDropDownOption(category.DisplayName, null));
            }

            _tenantCategoryDropdown.RefreshOptionsFromJigOptions();
        }

        /// <summary>
        /// Maps a dropdown index back to a category id. Example: index 3 gives categoryIndex 2, and
        /// Categories[2].CategoryId is stored. Out-of-range indices leave the previous selection
        /// unchanged.
        /// </summary>
        public void OnCategoryDropdownValueChanged(int index)
        {
            if (_tenantCategoryDropdown == null || _tenantCategoryDropdown.JigOptions == null || 
                index < 0 || _tenantCategoryDropdown.JigOptions.Options.Count <= index)
                return;

            if (index == 0)
            {
                _selectedCategoryId = -1;
                return;
            }

            var categoryList = JigSingleton<UIController>.Instance.MainCanvasController.ModelStorePanelController.TenantLibraryCategoryList?.Categories;
            int categoryIndex = index - 1;
            if (categoryList != null && categoryIndex < categoryList.Count)
            {
                _selectedCategoryId = categoryList[categoryIndex].CategoryId;
            }
        }

        #endregion Misc Methods

        /// <summary>
        /// Undoes Init and EnableThumbnailCamera however the popup closes: the spinner stops, the
        /// name error clears, the thumbnail camera and texture are released, and camera orbit and
        /// gizmos are re-enabled.
        /// </summary>
        protected override void OnDisable()
        {
            base.OnDisable();
            SetLoading(false);
            _modelNameInputfield.ShowErrorState(false);
            DisableThumbnailCamera();
            JigSingleton<GameManager>.Instance.CameraOrbit.enabled = true;
            JigSingleton<GizmoManager>.Instance.gameObject.SetActive(true);
        }
    }
}
