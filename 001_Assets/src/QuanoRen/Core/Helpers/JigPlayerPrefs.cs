using System;
using System.Collections.Generic;

namespace QuanoRen.Core.Helpers
{
    // The app's PlayerPrefs keys and the type each is stored as, for the screens that list and clear them.
    public static class JigPlayerPrefs
    {
        public static readonly Dictionary<string, Type> PlayerPrefs = new Dictionary<string, Type>
        {
            { "AOOn", typeof(int) },
            { "AddStepButtonClicked", typeof(int) },
            { "DownloadDesktopPopupSeen", typeof(int) },
            { "FirstName", typeof(string) },
            { "LastVersionNoteSeen", typeof(int) },
            { "TeamJigsPanelSeen", typeof(int) },
            { "WorkshopHelpPanelSeen", typeof(int) },
            { "bookADemoPopupSeen", typeof(int) },
            { "discoverPanelSeen", typeof(int) },
            { "email", typeof(string) },
            { "fbxFormatPopupSeen", typeof(int) },
            { "firstVideoImported", typeof(int) },
            { "fpsEnabled", typeof(int) },
            { "gltfFormatPopupSeen", typeof(int) },
            { "hasAccount", typeof(int) },
            { "hasSeenCameraPermissionPopup", typeof(int) },
            { "hasSeenWelcomePanel", typeof(int) },
            { "hdGraphics", typeof(int) },
            { "hideARUI", typeof(int) },
            { "ignoreMd5", typeof(int) },
            { "lastSelectedTenantId", typeof(int) },
            { "lastUpdateSeen", typeof(int) },
            { "modelStorePanelOpened", typeof(int) },
            { "occlusionEnabled", typeof(int) },
            { "sampleCADPopupDontShowAgainChecked", typeof(int) },
            { "sampleCADPopupSeen", typeof(int) },
            { "socksStartPanelSeen", typeof(int) },
            { "solidworksFormatPopupSeen", typeof(int) },
            { "soundUploadGuidelinesViewed", typeof(int) },
            { "token", typeof(string) },
            { "toolbarPinned", typeof(int) },
            { "usdzFormatPopupSeen", typeof(int) },
            { "windowsUpdatePopupLastSeen", typeof(string) }
        };
    }
}
