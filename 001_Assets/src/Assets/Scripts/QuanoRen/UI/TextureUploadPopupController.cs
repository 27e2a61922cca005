/*
 * Lets the user attach media: an image or video from the file system or the gallery, or a pasted
 * video link. Images go straight to the image callback and the popup closes. Videos are uploaded
 * to the server, and links are rewritten by CheckUrl. In both cases the VideoPlayer is then
 * prepared to prove the URL loads. The prepareCompleted handler fires the link-ready callback and
 * closes the popup, while errorReceived shows a status message. Those handlers exist only while
 * the popup is enabled. Hide animates the popup out and then destroys its GameObject.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using DG.Tweening;
using QuanoRen.Analytics;
using QuanoRen.Core.FileImport;
using QuanoRen.UIToolkit;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

namespace QuanoRen.UI
{
    public class TextureUploadPopupController : UIPanel
    {
        /// <summary>
        /// Receives the URL to store, the original filename and byte size, and the server asset id
        /// and language tag. For a pasted link on a fresh popup, only the URL is filled in; the
        /// rest stay null or zero.
        /// </summary>
        public delegate void OnVideoUploadedAndLinkReadyCallback(string shortUrl, string originalFilename, int originalFileSize, string assetFileId, string languageTag);

        [Header("Settings")]
        [SerializeField]
        private float _transitionDuration;

        [SerializeField]
        private AnimationCurve _transitionCurve;

        [Header("Components")]
        [SerializeField]
        private CanvasGroup _mainCanvasGroup;

        [SerializeField]
        private Transform _popupTransform;

        [SerializeField]
        private Button _okButton;

        [SerializeField]
        private Button _cameraRollButton;

        [SerializeField]
        private TMP_InputField _linkInputField;

        [SerializeField]
        private TextMeshProUGUI _statusLabel;

        [SerializeField]
        private Image _loadingImage;

        [SerializeField]
        private VideoPlayer _videoPlayer;

        private OnVideoUploadedAndLinkReadyCallback _onVideoUploadedAndLinkReady;
        private Action<string, byte[]> _imagePickedAction;

        private string _originalFilename;

        private int _originalFileSizeInBytes;
        private string _shortUrl;
        private string _assetFileID;
        private string _languageTag;

        protected override void SetForDevice(DeviceCategory deviceCategory)
        {
            base.SetForDevice(deviceCategory);
            // The camera roll button is shown on every device category except Desktop.
            _cameraRollButton.gameObject.SetActive(deviceCategory != DeviceCategory.Desktop);
        }

        public override void Show()
        {
            base.Show();
            // The popup starts fully transparent at zero scale and grows to full size; only the
            // scale tween uses the custom curve.
            _mainCanvasGroup.alpha = 0f;
            _popupTransform.localScale = new Vector3(0f, 0f, 0f);
            _mainCanvasGroup.DOFade(1f, _transitionDuration);
            _popupTransform.DOScale(1f, _transitionDuration).SetEase(_transitionCurve);
        }

        public override void Hide()
        {
            // The spinner tween is stopped before the open animation is reversed. Once it
            // finishes, the GameObject is destroyed, so each popup is used only once.
            _loadingImage.rectTransform.DOKill();
            _mainCanvasGroup.DOFade(0f, _transitionDuration);
            _popupTransform.DOScale(0f, _transitionDuration).SetEase(_transitionCurve).OnComplete(() =>
            {
                Destroy(gameObject);
            });
        }

        public void Show(OnVideoUploadedAndLinkReadyCallback onVideoUploadedAndLinkReady, Action<string, byte[]> imagePickedAction)
        {
            // Both callbacks are stored before showing so the pick and link handlers can reach
            // them. Either may be null, since every call uses ?.Invoke.
            _onVideoUploadedAndLinkReady = onVideoUploadedAndLinkReady;
            _imagePickedAction = imagePickedAction;

            Show();
        }

        #region Helpers

        private void SetLoading(bool isOn)
        {
            // While a check runs, the OK button and link field are blocked so they cannot start a
            // second Prepare. Turning loading off also stops the spinner tween.
            _okButton.interactable = !isOn;
            _linkInputField.interactable = !isOn;
            if (isOn)
            {
                _loadingImage.gameObject.SetActive(true);
                _loadingImage.rectTransform.DoLoadingAnimation(2);
            }
            else
            {
                _loadingImage.gameObject.SetActive(false);
                _loadingImage.rectTransform.DOKill();
            }
        }

        /// <summary>
        /// Turns share links from three hosts into direct-download links the VideoPlayer can read;
        /// any other input comes back unchanged.
        /// </summary>
        public string CheckUrl(string url)
        {
            string sMain = Regex.Replace(url, @"^([a-zA-Z]+:\/\/)(?:www.)?([^\/]+)\/.*?$", "$2");

            string ret = url;

            switch (sMain)
            {
                case "1drv.ms":

                    // For OneDrive, the whole URL is UTF-8 Base64-encoded, the padding is removed
                    // and '/' and '+' become '_' and '-'. The result is prefixed with u! and
                    // placed in the shares content path.
                    string base64Value = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(url));
                    string encodedUrl = "u!" + base64Value.TrimEnd('=').Replace('/', '_').Replace('+', '-');
                    ret = "https://api.onedrive.com/v1.0/shares/" + encodedUrl + "/root/content";
                    break;

                case "drive.google.com":
                    // Greedy match from /d/ to the last slash. A path ending /file/d/ABC123/view
                    // matches /d/ABC123/; TrimStart drops the leading /d and Trim removes the
                    // slashes, leaving ABC123. Without a /d/ segment the id is empty and the link
                    // is kept.
                    string id = Regex.Match(url, @"\/d\/(.+)\/", RegexOptions.IgnoreCase).Value.TrimStart('/', 'd').Trim('/');
                    if (string.IsNullOrEmpty(id))
                    {
                        break;
                    }
                    else
                    {
                        ret = "https://drive.google.com/uc?export=download&id=" + id;
                    }
                    break;

                case "dropbox.com":
                    ret = url
                        .Replace("?dl=0", string.Empty)
                        .Replace("?dl=1", string.Empty)
                        .Replace("www.", string.Empty)
                        .Replace("dropbox.com", "dl.dropbox.com");
                    break;
            }
            return ret;
        }

        private void UploadVideo(string filePath)
        {
            // A missing file does nothing. Otherwise the whole file is read into memory and
            // uploaded for the current jig with an empty password and a lower-cased name.
            if (File.Exists(filePath))
            {
                string passwordString = "";
                var videoBytes = File.ReadAllBytes(filePath);
                JigSingleton<ServerManager>.Instance.UploadVideoForJig(JigSingleton<DataManager>.Instance.JigData.JigMetaData.Id,
                    passwordString, videoBytes, Path.GetFileName(filePath).ToLower(), result =>
                {
                    // Only a successful result continues, and a failure leaves the popup
                    // unchanged. The first returned file with intent type jig-video supplies the
                    // URL. Its host-prefixed form is then prepared, so the outcome arrives in
                    // OnVideoPrepareCompleted or OnVideoPlayerErrorReceived.
                    if (result.IsSuccess)
                    {
                        var videoFile = result.GetFirstFileForIntentType("jig-video");
                        var videoUrl = videoFile?.fileUrl;
                        var serverAppendUrl = ServerIOCore.AppendAPIHostToUrl(videoUrl);

                        _statusLabel.text = "verifying video…";
                        SetLoading(true);
                        // The filename keeps its original case, and _shortUrl holds the URL before
                        // the API host was appended.
                        _originalFilename = Path.GetFileName(filePath);
                        _originalFileSizeInBytes = videoBytes.Length;
                        _shortUrl = videoUrl;
                        _assetFileID = result.AssetFileId;
                        _languageTag = result.LanguageTag;
                        _videoPlayer.url = serverAppendUrl;
                        _videoPlayer.Prepare();
                    }
                });
            }
        }

        private void ShowImportErrorPopup(FileImportError importError)
        {
            // Null errors are ignored. Tenant-storage errors get their own popup and all others
            // get a Cancel / Select new file popup; both retry paths reopen the file picker.
            if (importError == null)
            {
                return;
            }

            if (importError.ErrorType == FileImportErrorType.TENANT_STORAGE)
            {
                PopupErrorHelper.CreateTenantStorageErrorPopup(importError, OnUploadFileButtonClicked);
                return;
            }

            JigSingleton<UIManager>.Instance.ShowPopup(importError.Title, importError.Message, PopupType.None, true, new[]
            {
                PopupButton.Cancel("Cancel", null, true),
                PopupButton.Primary("Select new file", () => OnUploadFileButtonClicked(), true, null)
            });
        }

        #endregion Helpers

        #region Unity MonoBehavior

        protected override void OnEnable()
        {
            base.OnEnable();

            // These handlers are removed again in OnDisable, so re-enabling never adds them twice.
            // Status and loading are reset on each enable.
            _videoPlayer.errorReceived += OnVideoPlayerErrorReceived;
            _videoPlayer.prepareCompleted += OnVideoPrepareCompleted;
            _statusLabel.text = string.Empty;
            SetLoading(false);
        }

        protected override void OnDisable()
        {
            base.OnDisable();

            _videoPlayer.errorReceived -= OnVideoPlayerErrorReceived;
            _videoPlayer.prepareCompleted -= OnVideoPrepareCompleted;
        }

        #endregion Unity MonoBehavior

        #region Video Events

        /// <summary>
        /// Callback for error event in playing video. This is raised when the info is invalid
        /// </summary>
        private void OnVideoPlayerErrorReceived(VideoPlayer source, string message)
        {
            // A message containing "cannot play url" is reported as a bad file and anything else
            // as a bad link. Loading is cleared either way so the user can retry.
            if (message.Contains("cannot play url"))
            {
                _statusLabel.text = "Invalid video file";
            }
            else
            {
                _statusLabel.text = "Invalid video link";
            }
            SetLoading(false);
        }

        /// <summary>
        /// Once the video player check the info is valid, it is ready to be played
        /// </summary>
        private void OnVideoPrepareCompleted(VideoPlayer source)
        {
            // The video was prepared only to prove it loads, so playback is stopped before
            // reporting.
            source.Stop();

            // The URL is empty on the link path, where the player's URL, which is the CheckUrl
            // result, becomes the stored URL.
            if (string.IsNullOrEmpty(_shortUrl))
            {
                _shortUrl = _videoPlayer.url;
            }

            _onVideoUploadedAndLinkReady?.Invoke(_shortUrl, _originalFilename, _originalFileSizeInBytes, _assetFileID, _languageTag);
            SetLoading(false);

            // The confirmation popup appears only until this saved flag has been set once.
            if (PlayerPrefs.GetInt("firstVideoImported", 0) == 0)
            {
                PlayerPrefs.SetInt("firstVideoImported", 1);
                JigSingleton<UIManager>.Instance.ShowPopup("Done!", "Your video has been added. It will play automatically when viewing your Jig in augmented reality.");
            }
            Hide();
        }

        #endregion Video Events

        #region UIPanel events

        public void OnLinkInputFieldValueChanged(string value)
        {
            // Editing the link drops any running check and clears its status.
            _videoPlayer.Stop();
            _statusLabel.text = string.Empty;
            SetLoading(false);
        }

        public void OnUploadFileButtonClicked()
        {
            // An empty FilePath means the picker closed without a choice. Videos are uploaded and
            // checked before any callback fires; images go straight to the image callback with
            // null bytes and close the popup.
            var callback = new Action<FileImportResult>((result) =>
            {
                if (String.IsNullOrEmpty(result.FilePath))
                {
                    return;
                }

                if (result.IsSuccess) //image/video file is valid and OK to use
                {
                    if (result.FileType == FileType.VIDEO)
                    {
                        UploadVideo(result.FilePath);
                        JigAnalytics.LogOwnVideoLoaded(Path.GetFileNameWithoutExtension(result.FilePath), Path.GetExtension(result.FilePath), true, "FileSystem");
                    }
                    else if (result.FileType == FileType.IMAGE)
                    {
                        _imagePickedAction?.Invoke(result.FilePath, null);
                        Hide();
                        JigAnalytics.LogOwnImageLoaded(Path.GetFileNameWithoutExtension(result.FilePath), Path.GetExtension(result.FilePath), "FileSystem");
                    }
                }
                else //image/video file is NOT VALID and NOT OK to use. Display error popup so that user can reopen the native file selector
                {
                    ShowImportErrorPopup(result.Error);
                }
            });

            // Images and videos are both accepted, each limited by its configured maximum size.
            var vidOpts = new FileImportOptions();
            vidOpts.VideoMaxSize = FileImportSettings.VideoMaxSize;
            vidOpts.ImageMaxSize = FileImportSettings.ImageMaxSize;
            vidOpts.FileTypes = new[] { FileType.IMAGE, FileType.VIDEO };

            // Open file selector
            FileImporter.PickSingleFile(callback, vidOpts);
        }

        public void OnCameraRollButtonClicked()
        {
            var callback = new Action<FileImportResult>((result) =>
            {
                //don't do anything if user closes out of the camera roll selector without picking a file
                if (String.IsNullOrEmpty(result.FilePath))
                {
                    return;
                }

                if (result.IsSuccess) //image/video file is valid and OK to use
                {
                    if (result.FileType == FileType.IMAGE)
                    {
                        // Unlike the file picker, gallery images pass their RawData along with the
                        // path.
                        _imagePickedAction?.Invoke(result.FilePath, result.RawData);
                        Hide();
                        JigAnalytics.LogOwnImageLoaded(Path.GetFileNameWithoutExtension(result.FilePath), Path.GetExtension(result.FilePath), "CameraRoll");
                    }
                    else if (result.FileType == FileType.VIDEO)
                    {
                        // Gallery videos are uploaded only for Pro accounts; otherwise the pick is
                        // dropped with no message.
                        if (!JigSingleton<AccountManager>.Instance.IsPro)
                        {
                            return;
                        }

                        UploadVideo(result.FilePath);

                        JigAnalytics.LogOwnVideoLoaded(Path.GetFileNameWithoutExtension(result.FilePath), Path.GetExtension(result.FilePath), true, "CameraRoll");
                    }
                }
                else //image/video file is NOT VALID and NOT OK to use. Display error popup so that user can reopen the native file selector
                {
                    ShowImportErrorPopup(result.Error);
                }
            });

            var openSettings = new FileImportOptions();
            openSettings.ImageMaxSize = FileImportSettings.ImageMaxSize;
            openSettings.VideoMaxSize = FileImportSettings.VideoMaxSize;
            openSettings.FileTypes = new[] { FileType.IMAGE, FileType.VIDEO };

            //open camera roll selector
            FileImporter.PickMediaFromGallery(callback, openSettings);
        }

        public void OnCancelButtonClicked()
        {
            Hide();
        }

        public void OnOkButtonClicked()
        {
            var link = _linkInputField.text;

            // An empty field just closes the popup. Otherwise the rewritten link is prepared and
            // its result is handled by the same video events as uploads.
            if (!string.IsNullOrEmpty(link))
            {
                _statusLabel.text = "verifying link…";
                SetLoading(true);
                _videoPlayer.url = CheckUrl(link);
                _videoPlayer.Prepare();

                JigAnalytics.LogOwnVideoLoaded(Path.GetFileNameWithoutExtension(link), Path.GetExtension(link), false, string.Empty);
            }
            else
            {
                Hide();
            }
        }

        #endregion UIPanel events
    }
}
