/*
 * Shows details for a tenant-library model: its thumbnail, name, author prefix, date, file name
 * and size. It also handles the delete and add-to-jig buttons. Show fills the labels and stores
 * the entry in _currentModelEntry, and both button handlers and their callbacks read that field
 * later. Show must therefore run before either button is used.
 */
using System;
using System.IO;
using QuanoRen.Library;
using QuanoRen;
using QuanoRen.Core.UI;
using QuanoRen.UIToolkit;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace QuanoRen.UI
{
    public class ModelHeroPanelController : PopupBase
    {
        [SerializeField]
        private RawImage        _thumbnailImage;
        [SerializeField]
        private TextMeshProUGUI _nameLabel;
        [SerializeField]
        private TextMeshProUGUI _emailLabel;
        [SerializeField]
        private TextMeshProUGUI _dateLabel;
        // New UI Data
        [SerializeField]
        private HorizontalLayoutGroup _entryInfoLayout;
        [SerializeField]
        private TextMeshProUGUI _fileNameLabel;
        [SerializeField]
        private TextMeshProUGUI _fileSizeLabel;
        
        
        /// <summary>
        /// Holds the entry most recently passed to SetPanelForModel. A call to Show that returns
        /// early does not replace it.
        /// </summary>
        LibraryEntry<LibraryModel> _currentModelEntry = null;

        /// <summary>
        /// An entry that is not from the tenant library returns without any change, and the panel
        /// is not shown.
        /// </summary>
        public void Show(LibraryEntry<LibraryModel> modelEntry, Texture modelThumbnail)
        {
            if (!modelEntry.IsFromTenantLibrary)
            {
                return;
            }
            
            SetPanelForModel(modelEntry, modelThumbnail);
            Show();
        }

        void SetPanelForModel(LibraryEntry<LibraryModel> modelEntry, Texture modelThumbnail)
        {
            _currentModelEntry = modelEntry;
            _thumbnailImage.texture = modelThumbnail;

            if (_currentModelEntry != null)
            {
                _nameLabel.text = modelEntry.DisplayName;
                _emailLabel.text = MakeDisplayAuthor(modelEntry.Author);
                // DateTime.Parse throws a FormatException when DateUpdated cannot be parsed, and
                // then the file name and size labels are not updated.
                _dateLabel.text = DateTime.Parse(modelEntry.DateUpdated).ToShortDateString() ?? string.Empty;

                string fileName = MakeDisplayFileName(modelEntry);
                if (fileName.IsNullOrEmpty() == false)
                {
                    _fileNameLabel.gameObject.SetActive(true);
                    _fileNameLabel.text = fileName;
                }
                else
                {
                    _fileNameLabel.gameObject.SetActive(false);
                }
                
                // Set the size
                if (modelEntry.Item.OriginalFileSizeInBytes != 0)
                {
                    // Sizes use decimal units. For example, 2,500,000 bytes shows "2.50 MB", 1,499
                    // bytes rounds to "1 KB", 999,999 bytes shows "1000 KB", and 500 bytes shows
                    // "500 bytes".
                    _fileSizeLabel.gameObject.SetActive(true);
                    // Set the display string with appropriate units
                    const int BYTES_TO_MEGABYTES = 1000000;
                    const int BYTES_TO_KILOBYTES = 1000;

                    if (modelEntry.Item.OriginalFileSizeInBytes >= BYTES_TO_MEGABYTES)
                    {
                        _fileSizeLabel.text = $"{(modelEntry.Item.OriginalFileSizeInBytes / (float)BYTES_TO_MEGABYTES):0.00} MB";
                    }
                    else if (modelEntry.Item.OriginalFileSizeInBytes >= BYTES_TO_KILOBYTES)
                    {
                        _fileSizeLabel.text = $"{Mathf.RoundToInt(modelEntry.Item.OriginalFileSizeInBytes / (float)BYTES_TO_KILOBYTES)} KB";
                    }
                    else
                    {
                        _fileSizeLabel.text = $"{modelEntry.Item.OriginalFileSizeInBytes} bytes";
                    }
                }
                else
                {
                    _fileSizeLabel.gameObject.SetActive(false);
                }

                // The info row stays visible when there is either a file name to show or a size
                // above zero, and is hidden when both are missing.
                _entryInfoLayout.gameObject.SetActive(fileName.IsNullOrEmpty() == false|| modelEntry.Item.OriginalFileSizeInBytes > 0);
            }
        }

        string MakeDisplayFileName(LibraryEntry<LibraryModel> libraryEntry)
        {
            // Backslashes are turned into forward slashes so that GetFileName strips Windows-style
            // folders on every platform. For example, "dir\sub\part.step" becomes "part.step".
            string displayFileName = Path.GetFileName(libraryEntry.Item.FileName.Replace('\\', '/'));
            if (Path.GetExtension(displayFileName) == ".meme") // Hide stage files, if they are names the same as jigs for consolidation
                displayFileName = string.Empty;
            return displayFileName;
        }

        string MakeDisplayAuthor(string entryAuthor) => entryAuthor.IsNullOrEmpty() ? "unknown" : entryAuthor.Split('@')[0];
        
        /// <summary>
        /// Nothing is deleted until the user chooses "Delete object" in the confirmation popup.
        /// Cancel passes a null action.
        /// </summary>
        public void OnDeleteButtonClicked()
        {
            JigSingleton<UIManager>.Instance.ShowPopup("Are you sure?",
                "This object will be deleted permanently for your team and you.\n\nExisting Jigs containing this object will remain unchanged.",
                PopupType.None,
                true,
                PopupButton.Cancel("Cancel", null),
                PopupButton.Primary("Delete object", () =>
                {
                    // Permission is checked when the user confirms, not when the panel opens.
                    if (JigSingleton<AccountManager>.Instance.DeleteLibraryModelAllowed)
                    {
                        // The entry sent for deletion is whatever _currentModelEntry holds when
                        // the user confirms.
                        JigSingleton<ServerManager>.Instance.DeleteEntryFromLibrary(_currentModelEntry, (success) =>
                        {
                            if (success)
                            {
                                // The panel closes only after the server reports success. A
                                // failure leaves it open and shows a native alert.
                                Hide();
                            }
                            else
                            {
        
                                AlertManager.ShowNativeAlert("Oops!",
                                    "Error while trying to delete your model, please check your internet connection and try again.");
                            }
                        });
                    }
                    else
                    {
                        AlertManager.ShowNativeAlert("Oops!", "You don't have permission to delete this object from your team's library.");

                    }
                }));
        }

        /// <summary>
        /// The panel and the model store close straight away. The download starts only if the
        /// storage check allows the model's size.
        /// </summary>
        public void OnAddToJigButtonClicked()
        {
            Hide();
            JigSingleton<UIController>.Instance.SetModelStoreVisible(false);
            long byteAmount = _currentModelEntry.Item.GetLibraryModelSizeInBytes();
            // The callback reports whether the bytes fit, plus the used and total storage. The
            // error popup uses all three values with the requested byte count.
            JigSingleton<AccountManager>.Instance.ValidateCanStoreFileBytes(byteAmount, (result, amountUsed, totalStorage) =>
            {
                if(result) JigSingleton<ServerManager>.Instance.DownloadLibraryModel(_currentModelEntry);
                else { PopupErrorHelper.CreateTenantStorageErrorPopup(amountUsed, totalStorage, byteAmount); }
            });
            // The load stat is logged right away, before the storage check has produced a result.
            JigSingleton<UIController>.Instance.MainCanvasController.ModelStorePanelController.LogModelLoadedStat(_currentModelEntry);
        }
    	
    }
}
