using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using QuanoRen;
using QuanoRen.Analytics;
using QuanoRen.Core;
using QuanoRen.UI;
using UnityEngine;

// GameManager's members that reach the cluster's managers; folded into GameManager.cs when the cluster joins.
public partial class GameManager
{
    public static ModelLoader ModelLoader { get; } = new ModelLoader();

    [SerializeField] private bl_CameraOrbit _cameraOrbit;
    [SerializeField] private bl_CameraOrbit _modelThumbnailCamera;
    [SerializeField] private ThumbnailCameraController _thumbnailCamera;
    [SerializeField] private SnapController _snapController;

    public bl_CameraOrbit CameraOrbit => _cameraOrbit;
    public bl_CameraOrbit ModelThumbnailCamera => _modelThumbnailCamera;
    public ThumbnailCameraController ThumbnailCamera => _thumbnailCamera;
    public SnapController SnapController => _snapController;
    public ReplaceObjectHandler ReplaceObjectHandler { get; } = new ReplaceObjectHandler();

    public void ToggleSnapping(bool isOn, SnapController.SnapMode mode)
    {
        IsSnapping = isOn;
        _snapController.ToggleSnapping(isOn, mode);
    }

    public void StopSnapping()
    {
        IsSnapping = false;
        _snapController.StopSnapping();
    }

    // Loads a jig from the server: its metadata, then its data, then its scene.
    public void TryLoadJig(string jigId, int videoResolution = 0, bool isUnlisted = false, bool openUIPanels = true,
        string trackOrigin = null, string usecase = null, Action onComplete = null)
    {
        EventManager.TriggerEvent(Events.JigBeganLoading, this, jigId);
        ServerManager.Instance.GetJigMetaData(jigId, metaData =>
        {
            if (metaData == null)
            {
                EventManager.TriggerEvent(Events.DownloadingJigFailed, this, jigId);
                return;
            }

            ViewOnly = !metaData.UserCanEdit() || !openUIPanels;
            DataManager.Instance.JigData.JigMetaData = metaData;
            ServerManager.Instance.GetJigData(jigId, jigData =>
            {
                if (jigData == null)
                {
                    EventManager.TriggerEvent(Events.DownloadingJigFailed, this, jigId);
                    return;
                }

                jigData.JigMetaData = metaData;
                DataManager.Instance.JigData = jigData;
                OnJigDataLoaded(trackOrigin, onComplete);
            });
        });
    }

    private void OnJigDataLoaded(string trackOrigin, Action onComplete)
    {
        IsJigLoaded = true;
        IsJigSaved = true;
        HasEnteredJig = true;
        CurrentView = ViewOnly ? AppView.View : AppView.Edit;
        EventManager.TriggerEvent(ViewOnly ? Events.JigLoaded : Events.EnteringWorkspace, this, trackOrigin);
        if (!ViewOnly)
        {
            EventManager.TriggerEvent(Events.JigLoaded, this, trackOrigin);
        }

        onComplete?.Invoke();
    }

    public void CreateJig(string origin, string campaign)
    {
        ViewOnly = false;
        ServerManager.Instance.CreateNewJig(origin, campaign);
        OnJigDataLoaded(origin, null);
    }

    public void UnloadJig()
    {
        if (!IsJigLoaded)
        {
            return;
        }

        EventManager.TriggerEvent(Events.UnloadingJig, this);
        CompleteAllTweens();
        DataManager.Instance.JigData = new JigData();
        IsJigLoaded = false;
        IsViewingExampleJig = false;
        StopReplacing();
        IsParenting = false;
        CurrentTool = "";
    }

    // Leaves the jig for the home screen, saving it first when asked and it has changes.
    public void ExitWorkspace(Action onExited = null, bool save = false)
    {
        if (save && IsJigLoadedForEditing && !IsJigSaved)
        {
            SaveJig(saved =>
            {
                if (saved)
                {
                    ExitWorkspace(onExited);
                }
            });
            return;
        }

        EventManager.TriggerEvent(Events.ExitingWorkSpace, this);
        UnloadJig();
        CurrentView = AppView.Home;
        EventManager.TriggerEvent(Events.EnteringHomePanel, this);
        onExited?.Invoke();
    }

    public void SaveAndQuit()
    {
        ExitWorkspace(null, true);
    }

    public void SaveJig(Action<bool> callback = null, bool quiet = false, bool movoQuiet = true)
    {
        StartCoroutine(ServerManager.Instance.SaveJig(false, "", saved =>
        {
            if (saved)
            {
                IsJigSaved = true;
                EventManager.TriggerEvent(Events.JigSaved, this);
            }

            callback?.Invoke(saved);
        }, quiet, movoQuiet));
    }

    // Asks whether to move the jig to the app's format version when it was made in an older one.
    public void CheckBeforeUpdatingFormatVersion(Action<bool> onChecked)
    {
        var jigData = DataManager.Instance.JigData;
        onChecked(jigData.FormatVersion < JigData.CurrentFormatVersion);
    }

    public void SaveCopyOfJig(JigMetaData jigMetaData, string origin, bool openCopy = false,
        Action<object, string> onSuccess = null, Action onError = null, bool returnHome = false)
    {
        ServerManager.Instance.SaveCopyOfJig(jigMetaData.Id, jigMetaData.ProjectName + " (copy)", (response, error) =>
        {
            if (response == null)
            {
                onError?.Invoke();
                return;
            }

            JigAnalytics.LogJigCopied(jigMetaData.Id, origin);
            onSuccess?.Invoke(response, error);
            if (openCopy)
            {
                TryLoadJig(response.Id);
            }
            else if (returnHome)
            {
                ExitWorkspace();
            }
        });
    }

    // Shares the jig's link through the system's share sheet (printed here), then calls back.
    public void ShareJig(JigMetaData jigMetaData, string origin, bool includePassword = false, string shareText = "", Action onSuccessCallback = null)
    {
        var link = jigMetaData.DeeplinkURL + shareText;
        Debug.Log("Share: " + link);
        GUIUtility.systemCopyBuffer = link;
        JigAnalytics.LogJigShared(jigMetaData.Id, origin);
        onSuccessCallback?.Invoke();
    }

    public void ShareJigQRCode(Texture2D qrCode, JigMetaData jigMetaData, Action<string> onSuccessCallback = null, Action onErrorCallback = null)
    {
        SaveQRCodeFile(qrCode, jigMetaData, "share", onSuccessCallback, onErrorCallback);
    }

    public void CopyJigQRCode(Texture2D qrCode, JigMetaData jigMetaData, Action<string> onSuccessCallback = null, Action onErrorCallback = null)
    {
        SaveQRCodeFile(qrCode, jigMetaData, "copy", onSuccessCallback, onErrorCallback);
    }

    public void SaveJigQRCode(Texture2D qrCode, JigMetaData jigMetaData, Action<string> onSuccessCallback = null, Action onErrorCallback = null)
    {
        SaveQRCodeFile(qrCode, jigMetaData, "save", onSuccessCallback, onErrorCallback);
    }

    // Writes the QR code image into the app's folder and calls back with the activity done.
    private static void SaveQRCodeFile(Texture2D qrCode, JigMetaData jigMetaData, string activity, Action<string> onSuccess, Action onError)
    {
        if (qrCode == null || jigMetaData == null)
        {
            onError?.Invoke();
            return;
        }

        var path = System.IO.Path.Combine(Application.persistentDataPath, "QRCode_" + jigMetaData.Id + ".png");
        System.IO.File.WriteAllBytes(path, qrCode.EncodeToPNG());
        Debug.Log("QR code saved to " + path);
        onSuccess?.Invoke(activity);
    }

    public void UploadMovo(JigData jigData, bool hasJigBeenSavedOnce, bool quiet, Action<bool> callback)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(FileIOCore.SerializeJigData());
        ServerManager.Instance.UploadMovoJig(jigData.JigMetaData.Id, bytes, 0, 0, quiet, callback);
    }

    // Places the orbit camera so that the objects fill its view, with the margin around them.
    public void FitModelToCamera(bl_CameraOrbit cameraOrbit, List<GameObject> targets, bool animate, bool setAsDefault, float margin = 1f)
    {
        var bounds = new Bounds();
        var first = true;
        foreach (var target in targets)
        {
            foreach (var renderer in target.GetComponentsInChildren<Renderer>())
            {
                if (first)
                {
                    bounds = renderer.bounds;
                    first = false;
                }
                else
                {
                    bounds.Encapsulate(renderer.bounds);
                }
            }
        }

        cameraOrbit.SetTarget(bounds.center, bounds.extents.magnitude * margin / Mathf.Sin(cameraOrbit.Camera.fieldOfView * 0.5f * Mathf.Deg2Rad), animate, setAsDefault);
    }

    public void FitJigToScreen()
    {
        FitModelToCamera(_cameraOrbit, new List<GameObject> { RootParent }, true, true);
    }

    public void OrbitAroundJig()
    {
        _cameraOrbit.AutoRotate = !_cameraOrbit.AutoRotate;
    }

    // Takes the thumbnail camera's view of the jig onto the button's image.
    public void ApplyScreenshot(GameObject target, Action onApplied = null)
    {
        var texture = _thumbnailCamera.CaptureThumbnail(1f, 256, 256, 0, 0);
        var image = target.GetComponentInChildren<UnityEngine.UI.RawImage>();
        if (image != null)
        {
            image.texture = texture;
        }

        onApplied?.Invoke();
    }

    public void CompleteAllTweens()
    {
        DOTween.CompleteAll();
    }

    public bool ElementsAreDoneTweening()
    {
        return DOTween.TotalPlayingTweens() == 0;
    }

    public void StartImportButtonClickedTimer()
    {
        ActivityTimerManager.StartTimer("ImportOwnModelButtonClicked");
    }

    public void DisplayCannotCreateJigsPopup()
    {
        AlertManager.ShowNativeAlert("Can't create Jigs", "Your role in this team does not allow creating Jigs.");
    }

    public void DisplayJigCapacityFeatureGate()
    {
        AlertManager.ShowNativeAlert("Jig limit reached", "Your plan's Jig limit has been reached. Delete a Jig or upgrade to create more.");
    }

    public static void ShowPostSaveHints()
    {
        if (HintManager.Instance)
        {
            HintManager.Instance.Show("ShareJig");
        }
    }
}
