/*
 * Builds storage-limit popups on the shared media popup panel. Both overloads log the storage
 * feature-gate analytics event, configure the panel as an info popup with no checkbox, set a
 * warning containing a link wired to OnUpgradeLinkClicked, and show buttons. The first builds its
 * text from raw megabyte figures; the second takes title, message and warning from a file import
 * error and offers an action to pick another file.
 */
using QuanoRen.Core.FileImport;
using QuanoRen.UIToolkit;

namespace QuanoRen.UI
{
    public static class PopupErrorHelper
    {
        public static void OnUpgradeLinkClicked()
        {
            // Returns silently when no UIController instance exists, so a link click without a UI
            // does nothing.
            if (JigSingleton<UIController>.Instance == null)
            {
                return;
            }
            JigSingleton<UIController>.Instance.MainCanvasController.GenericUpgradeDriverPopupController.Show(true);
        }

        public static void CreateTenantStorageErrorPopup(int usedStorageMB, int totalStorageMB, long selectedFileSizeBytes = 0)
        {
            // When the caller omits selectedFileSizeBytes, the logged selected-file size is
            // converted from zero bytes.
            Analytics.JigAnalytics.LogTenantStorageFeatureGateShown(usedStorageMB, totalStorageMB, Utility.BytesToMegaBytes(selectedFileSizeBytes));
            
            PopupMediaPanel popup = JigSingleton<UIManager>.Instance.PopupMedia;
            popup.Configure(
                "You've reached your storage limit",
                "",
                PopupType.Info,
                showCheckbox:false,
                checkboxLabel: "Don't show this again"
            );
            // The anchor's href "upgrade" must match the key registered on the next line for the
            // link to open the upgrade popup.
            popup.SetWarning("You current plan is limited to " + Utility.ConvertMegaBytesToString(totalStorageMB, displayDecimals:true) + " storage. <a href=\"upgrade\">Upgrade plan</a>", null);
            popup.RegisterLinkCallback("upgrade", OnUpgradeLinkClicked);
            popup.Show(
                PopupButton.Primary("OK", () => { })
            );
        }
        
        public static void CreateTenantStorageErrorPopup(FileImportError error, System.Action onSelectNewFileAction)
        {
            // Any error other than a tenant storage error shows no popup and logs nothing.
            if (!(error is FileImportErrorTenantStorage tenantStorageError))
            {
                return;
            }

            Analytics.JigAnalytics.LogTenantStorageFeatureGateShown(tenantStorageError.UsedStorageMB, tenantStorageError.TotalStorageMB, tenantStorageError.SelectedFileMB);
            
            PopupMediaPanel popup = JigSingleton<UIManager>.Instance.PopupMedia;
            popup.Configure(
                error.Title,
                error.Message,
                PopupType.Info,
                showCheckbox:false,
                checkboxLabel: "Don't show this again"
            );
            popup.SetWarning(error.WarningNotification, null);
            // The key here is the method name "OnUpgradeLinkClicked", so the error's warning text
            // must use that link id for the link to work.
            popup.RegisterLinkCallback(nameof(OnUpgradeLinkClicked), OnUpgradeLinkClicked);
            popup.Show(
                PopupButton.Secondary("Cancel"),
                PopupButton.Primary("Upload different file", () => onSelectNewFileAction?.Invoke())
            );
        }
    }
}
