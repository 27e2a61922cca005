using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace QuanoRen.Analytics
{
    // The app's analytics events: each is kept in Events and sent through the statistics path (AnalyticsManager)
    // and tracked on Segment (SegmentManager).
    public static class JigAnalytics
    {
        public struct Entry
        {
            public string Name;
            public Dictionary<string, object> Parameters;
        }

        public static readonly List<Entry> Events = new List<Entry>();

        static void Log(string method, Dictionary<string, object> parameters = null)
        {
            string name = method.StartsWith("Log") ? method.Substring(3) : method;
            Events.Add(new Entry { Name = name, Parameters = parameters ?? new Dictionary<string, object>() });
            Debug.Log("Analytics: " + name);
            Send(name, parameters);
        }

        // Sent by the cluster's AnalyticsManager once it is in the build (JigAnalytics.Send.cs).

        public static void LogElementColorSelected(Color color)
        {
            Debug.Log($"Analytics: element_color_selected #{ColorUtility.ToHtmlStringRGB(color)}");
            Log("LogElementColorSelected", new Dictionary<string, object> { ["color"] = "#" + ColorUtility.ToHtmlStringRGB(color) });
        }

        public static void ForumsButtonClicked() => Log("ForumsButtonClicked");
        public static void LogAIThumbnailButtonClicked() => Log("LogAIThumbnailButtonClicked");
        public static void LogAccountDeletionRequested(string p1) => Log("LogAccountDeletionRequested", new Dictionary<string, object> { ["p1"] = p1 });
        public static void LogActionAddedStarted(int p1, string p2) => Log("LogActionAddedStarted", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2 });
        public static void LogActionAddedSuccessful(object p1, string p2, object p3, object p4) => Log("LogActionAddedSuccessful", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2, ["p3"] = p3, ["p4"] = p4 });
        public static void LogActionEditedStarted(object p1, string p2, int p3, string p4) => Log("LogActionEditedStarted", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2, ["p3"] = p3, ["p4"] = p4 });
        public static void LogActionEditedSuccessful(object p1, string p2, int p3, string p4) => Log("LogActionEditedSuccessful", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2, ["p3"] = p3, ["p4"] = p4 });
        public static void LogAddTextBoxButtonClicked() => Log("LogAddTextBoxButtonClicked");
        public static void LogAllTimedActivities() => Log("LogAllTimedActivities");
        public static void LogAutoplayDurationSet(float p1) => Log("LogAutoplayDurationSet", new Dictionary<string, object> { ["p1"] = p1 });
        public static void LogAutoplaySet(bool p1) => Log("LogAutoplaySet", new Dictionary<string, object> { ["p1"] = p1 });
        public static void LogBackgroundColorButtonClicked() => Log("LogBackgroundColorButtonClicked");
        public static void LogCameraAngleButtonClicked() => Log("LogCameraAngleButtonClicked");
        public static void LogCheckoutCancelled() => Log("LogCheckoutCancelled");
        public static void LogCheckoutSeePricingButtonClicked() => Log("LogCheckoutSeePricingButtonClicked");
        public static void LogCheckoutSelectPlanButtonClicked() => Log("LogCheckoutSelectPlanButtonClicked");
        public static void LogCheckoutSuccess() => Log("LogCheckoutSuccess");
        public static void LogCloseQRCodeInARClicked(bool p1, string p2) => Log("LogCloseQRCodeInARClicked", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2 });
        public static void LogCopyButtonClicked(string p1) => Log("LogCopyButtonClicked", new Dictionary<string, object> { ["p1"] = p1 });
        public static void LogCopyButtonClicked(string p1, string p2) => Log("LogCopyButtonClicked", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2 });
        public static void LogCopyEmbedCodeButtonClicked(string p1, string p2) => Log("LogCopyEmbedCodeButtonClicked", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2 });
        public static void LogCustomPivotCancelled() => Log("LogCustomPivotCancelled");
        public static void LogCustomPivotReset() => Log("LogCustomPivotReset");
        public static void LogCustomPivotSaved(bool p1, bool p2) => Log("LogCustomPivotSaved", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2 });
        public static void LogDeleteButtonClicked() => Log("LogDeleteButtonClicked");
        public static void LogEditStepsButtonClicked() => Log("LogEditStepsButtonClicked");
        public static void LogElementPropertyModified(string p1, string p2, string p3) => Log("LogElementPropertyModified", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2, ["p3"] = p3 });
        public static void LogElementSpinToggled(bool p1) => Log("LogElementSpinToggled", new Dictionary<string, object> { ["p1"] = p1 });
        public static void LogEnteredContactTab(object p1, bool p2) => Log("LogEnteredContactTab", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2 });
        public static void LogEnteredCreateTab(object p1, bool p2) => Log("LogEnteredCreateTab", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2 });
        public static void LogEnteredExploreTab(object p1, bool p2) => Log("LogEnteredExploreTab", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2 });
        public static void LogEnteredTeamJigsTab(int p1, object p2) => Log("LogEnteredTeamJigsTab", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2 });
        public static void LogEventWithFileParameters(string p1, string p2, string p3, object p4) => Log("LogEventWithFileParameters", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2, ["p3"] = p3, ["p4"] = p4 });
        public static void LogEventWithJigStepData(string p1) => Log("LogEventWithJigStepData", new Dictionary<string, object> { ["p1"] = p1 });
        public static void LogExploreButtonClicked() => Log("LogExploreButtonClicked");
        public static void LogExplorePromoteSignUpButtonClicked() => Log("LogExplorePromoteSignUpButtonClicked");
        public static void LogFeatureGateLearnMore(string p1) => Log("LogFeatureGateLearnMore", new Dictionary<string, object> { ["p1"] = p1 });
        public static void LogFeatureGateShown(string p1) => Log("LogFeatureGateShown", new Dictionary<string, object> { ["p1"] = p1 });
        public static void LogFeatureUpgradeButtonClicked(string p1) => Log("LogFeatureUpgradeButtonClicked", new Dictionary<string, object> { ["p1"] = p1 });
        public static void LogFreePlanTagClicked(string p1) => Log("LogFreePlanTagClicked", new Dictionary<string, object> { ["p1"] = p1 });
        public static void LogHelpButtonClicked(string p1) => Log("LogHelpButtonClicked", new Dictionary<string, object> { ["p1"] = p1 });
        public static void LogHideUIToggleUsed(bool p1) => Log("LogHideUIToggleUsed", new Dictionary<string, object> { ["p1"] = p1 });
        public static void LogImportOwnModelButtonClicked() => Log("LogImportOwnModelButtonClicked");
        public static void LogImportedLibraryModelOnSteps(object p1, string p2, int p3, string p4, string p5) => Log("LogImportedLibraryModelOnSteps", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2, ["p3"] = p3, ["p4"] = p4, ["p5"] = p5 });
        public static void LogImportedOwnModelOnSteps(object p1, object p2, string p3) => Log("LogImportedOwnModelOnSteps", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2, ["p3"] = p3 });
        public static void LogImportedTenantModelOnSteps(object p1, object p2, string p3) => Log("LogImportedTenantModelOnSteps", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2, ["p3"] = p3 });
        public static void LogJigCreated(string p1, string p2, string p3) => Log("LogJigCreated", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2, ["p3"] = p3 });
        public static void LogJigDeleted(string p1) => Log("LogJigDeleted", new Dictionary<string, object> { ["p1"] = p1 });
        public static void LogJigDescriptionAdded(string p1) => Log("LogJigDescriptionAdded", new Dictionary<string, object> { ["p1"] = p1 });
        public static void LogJigDescriptionChanged(string p1) => Log("LogJigDescriptionChanged", new Dictionary<string, object> { ["p1"] = p1 });
        public static void LogJigLoadedFromLink(object p1, object p2) => Log("LogJigLoadedFromLink", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2 });
        public static void LogJigNameAdded(string p1) => Log("LogJigNameAdded", new Dictionary<string, object> { ["p1"] = p1 });
        public static void LogJigNameChanged(string p1) => Log("LogJigNameChanged", new Dictionary<string, object> { ["p1"] = p1 });
        public static void LogJigPasswordEntered(string p1, bool p2) => Log("LogJigPasswordEntered", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2 });
        public static void LogJigSaved(int p1, int p2, object p3) => Log("LogJigSaved", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2, ["p3"] = p3 });
        public static void LogJigSettingsPanelOpened() => Log("LogJigSettingsPanelOpened");
        public static void LogJigCopied(string jigId, string origin) => Log("LogJigCopied", new Dictionary<string, object> { ["jigId"] = jigId, ["origin"] = origin });
        // From the sharing panel: (jig id, name, origin, visibility); from the share sheet: (jig id, origin).
        public static void LogJigShared(string p1, object p2, string p3 = null, object p4 = null) => Log("LogJigShared", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2, ["p3"] = p3, ["p4"] = p4 });
        public static void LogJigSharedUserAdded(object p1) => Log("LogJigSharedUserAdded", new Dictionary<string, object> { ["p1"] = p1 });
        public static void LogJigSharedUserRemoved(string p1, string p2) => Log("LogJigSharedUserRemoved", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2 });
        public static void LogJigSharedUserUpdated(string p1, string p2, string p3) => Log("LogJigSharedUserUpdated", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2, ["p3"] = p3 });
        public static void LogJigSortTypeChanged(string p1, string p2) => Log("LogJigSortTypeChanged", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2 });
        public static void LogJigTagsAdded(List<string> p1) => Log("LogJigTagsAdded", new Dictionary<string, object> { ["p1"] = p1 });
        public static void LogJigTagsChanged(List<string> p1) => Log("LogJigTagsChanged", new Dictionary<string, object> { ["p1"] = p1 });
        public static void LogJigTrackerShown() => Log("LogJigTrackerShown");
        public static void LogJigViewed(string p1) => Log("LogJigViewed", new Dictionary<string, object> { ["p1"] = p1 });
        public static void LogLeftContactTab(object p1, bool p2) => Log("LogLeftContactTab", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2 });
        public static void LogLeftCreateTab(object p1, bool p2) => Log("LogLeftCreateTab", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2 });
        public static void LogLeftExploreTab(object p1, bool p2) => Log("LogLeftExploreTab", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2 });
        public static void LogLibraryModelLoaded(object p1, object p2, object p3, object p4) => Log("LogLibraryModelLoaded", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2, ["p3"] = p3, ["p4"] = p4 });
        public static void LogMUENotificationSent() => Log("LogMUENotificationSent");
        public static void LogMUEPopupShown() => Log("LogMUEPopupShown");
        public static void LogManageAccessButtonClicked(string p1, string p2) => Log("LogManageAccessButtonClicked", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2 });
        public static void LogMaterialReset() => Log("LogMaterialReset");
        public static void LogModelStoreSearched(string p1) => Log("LogModelStoreSearched", new Dictionary<string, object> { ["p1"] = p1 });
        public static void LogMovoUploadComplete(long p1, int p2, int p3, object p4) => Log("LogMovoUploadComplete", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2, ["p3"] = p3, ["p4"] = p4 });
        public static void LogNewJigCADPromptClicked(string p1) => Log("LogNewJigCADPromptClicked", new Dictionary<string, object> { ["p1"] = p1 });
        public static void LogNewJigCADPromptShown() => Log("LogNewJigCADPromptShown");
        public static void LogNoCameraPermission() => Log("LogNoCameraPermission");
        public static void LogObjectListPanelVisibilityChanged(string p1, int p2, object p3) => Log("LogObjectListPanelVisibilityChanged", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2, ["p3"] = p3 });
        public static void LogOcclusionToggleUsed(bool p1) => Log("LogOcclusionToggleUsed", new Dictionary<string, object> { ["p1"] = p1 });
        public static void LogOnboardingBookDemoClicked(object p1) => Log("LogOnboardingBookDemoClicked", new Dictionary<string, object> { ["p1"] = p1 });
        public static void LogOnboardingBookDemoLaterClicked(object p1) => Log("LogOnboardingBookDemoLaterClicked", new Dictionary<string, object> { ["p1"] = p1 });
        public static void LogOnboardingPageSeen(string p1) => Log("LogOnboardingPageSeen", new Dictionary<string, object> { ["p1"] = p1 });
        public static void LogOnboardingPageSeen(string p1, object p2) => Log("LogOnboardingPageSeen", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2 });
        public static void LogOnboardingStarted() => Log("LogOnboardingStarted");
        public static void LogOwnImageLoaded(object p1, object p2, string p3) => Log("LogOwnImageLoaded", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2, ["p3"] = p3 });
        public static void LogOwnModelLoaded(string p1, string p2) => Log("LogOwnModelLoaded", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2 });
        public static void LogOwnSoundLoaded(string p1, string p2) => Log("LogOwnSoundLoaded", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2 });
        public static void LogOwnVideoLoaded(object p1, object p2, bool p3, string p4) => Log("LogOwnVideoLoaded", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2, ["p3"] = p3, ["p4"] = p4 });
        public static void LogPasteButtonClicked(string p1) => Log("LogPasteButtonClicked", new Dictionary<string, object> { ["p1"] = p1 });
        public static void LogPasteButtonClicked(string p1, string p2) => Log("LogPasteButtonClicked", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2 });
        public static void LogPreviewGateLearnMoreClicked() => Log("LogPreviewGateLearnMoreClicked");
        public static void LogPropertyPanelHidden() => Log("LogPropertyPanelHidden");
        public static void LogPropertyPanelShown() => Log("LogPropertyPanelShown");
        public static void LogPropertyReplicated(string p1) => Log("LogPropertyReplicated", new Dictionary<string, object> { ["p1"] = p1 });
        public static void LogPullApartSet(bool p1) => Log("LogPullApartSet", new Dictionary<string, object> { ["p1"] = p1 });
        public static void LogQRCodeSaved(string p1, object p2, string p3) => Log("LogQRCodeSaved", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2, ["p3"] = p3 });
        public static void LogQRCodeShared(string p1, object p2, string p3) => Log("LogQRCodeShared", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2, ["p3"] = p3 });
        public static void LogQuanoRenJigViewed(string p1) => Log("LogQuanoRenJigViewed", new Dictionary<string, object> { ["p1"] = p1 });
        public static void LogRedoButtonClicked() => Log("LogRedoButtonClicked");
        public static void LogReplaceJigCADPromptClicked(string p1) => Log("LogReplaceJigCADPromptClicked", new Dictionary<string, object> { ["p1"] = p1 });
        public static void LogReplaceJigCADPromptShown() => Log("LogReplaceJigCADPromptShown");
        public static void LogSUPPopupShown() => Log("LogSUPPopupShown");
        public static void LogSettingsPasswordRegenerated(string p1, object p2) => Log("LogSettingsPasswordRegenerated", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2 });
        public static void LogSettingsPasswordSharingEnabled(string p1, object p2) => Log("LogSettingsPasswordSharingEnabled", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2 });
        public static void LogSettingsPrivateSharingEnabled(string p1, object p2) => Log("LogSettingsPrivateSharingEnabled", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2 });
        public static void LogSettingsPublicSharingEnabled(string p1, object p2) => Log("LogSettingsPublicSharingEnabled", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2 });
        public static void LogShareButtonClicked(object p1, object p2, string p3) => Log("LogShareButtonClicked", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2, ["p3"] = p3 });
        public static void LogShareButtonClicked(object p1, object p2, string p3, bool sharingWithThirdParty, bool isLocalState) => Log("LogShareButtonClicked", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2, ["p3"] = p3, ["sharingWithThirdParty"] = sharingWithThirdParty, ["isLocalState"] = isLocalState });
        public static void LogShareLinkButtonClicked(string p1, string p2) => Log("LogShareLinkButtonClicked", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2 });
        public static void LogSharingPanelEmbedTabClicked(string p1) => Log("LogSharingPanelEmbedTabClicked", new Dictionary<string, object> { ["p1"] = p1 });
        public static void LogSharingPanelQRTabClicked(string p1) => Log("LogSharingPanelQRTabClicked", new Dictionary<string, object> { ["p1"] = p1 });
        public static void LogSharingPanelShareTabClicked(string p1) => Log("LogSharingPanelShareTabClicked", new Dictionary<string, object> { ["p1"] = p1 });
        public static void LogSharingPanelSwitchSet(object p1, bool p2, string p3) => Log("LogSharingPanelSwitchSet", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2, ["p3"] = p3 });
        public static void LogSignupButtonClicked() => Log("LogSignupButtonClicked");
        public static void LogSignupFlowFinished(object p1) => Log("LogSignupFlowFinished", new Dictionary<string, object> { ["p1"] = p1 });
        public static void LogSignupFlowStarted() => Log("LogSignupFlowStarted");
        public static void LogSoundRecorded(object p1) => Log("LogSoundRecorded", new Dictionary<string, object> { ["p1"] = p1 });
        public static void LogStageTileDragged() => Log("LogStageTileDragged");
        public static void LogStepAdded(bool p1) => Log("LogStepAdded", new Dictionary<string, object> { ["p1"] = p1 });
        public static void LogStepDeleted() => Log("LogStepDeleted");
        public static void LogStepInstructionsChanged() => Log("LogStepInstructionsChanged");
        public static void LogStepTileLongPressed() => Log("LogStepTileLongPressed");
        public static void LogTalkToUsButtonClicked() => Log("LogTalkToUsButtonClicked");
        public static void LogTeamPanelButtonClicked(string p1) => Log("LogTeamPanelButtonClicked", new Dictionary<string, object> { ["p1"] = p1 });
        public static void LogTenantModelDeleted(object p1, int p2) => Log("LogTenantModelDeleted", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2 });
        public static void LogTenantModelLoaded(object p1, object p2) => Log("LogTenantModelLoaded", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2 });
        public static void LogTenantModelUpdated(object p1, int p2) => Log("LogTenantModelUpdated", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2 });
        public static void LogTenantModelUploadButtonClicked(object p1, object p2, int p3) => Log("LogTenantModelUploadButtonClicked", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2, ["p3"] = p3 });
        public static void LogTenantModelUploaded(object p1, int p2) => Log("LogTenantModelUploaded", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2 });
        public static void LogTenantStorageFeatureGateShown(object p1, object p2, object p3) => Log("LogTenantStorageFeatureGateShown", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2, ["p3"] = p3 });
        public static void LogTenantUserInviteFailed(int p1, string p2) => Log("LogTenantUserInviteFailed", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2 });
        public static void LogTenantUserInviteSent(int p1, int p2, string p3) => Log("LogTenantUserInviteSent", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2, ["p3"] = p3 });
        public static void LogTextBoxFontColorChanged() => Log("LogTextBoxFontColorChanged");
        public static void LogTextBoxFontSizeChanged() => Log("LogTextBoxFontSizeChanged");
        public static void LogThumbnailSaved() => Log("LogThumbnailSaved");
        public static void LogTransitionModified(string p1, object p2) => Log("LogTransitionModified", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2 });
        public static void LogTutorialStartedManually(object p1) => Log("LogTutorialStartedManually", new Dictionary<string, object> { ["p1"] = p1 });
        public static void LogUndoButtonClicked() => Log("LogUndoButtonClicked");
        public static void LogUpdateWillInstall() => Log("LogUpdateWillInstall");
        public static void LogUpgradeButtonClicked(string p1) => Log("LogUpgradeButtonClicked", new Dictionary<string, object> { ["p1"] = p1 });
        public static void LogUserLoggedIn(object p1, object p2, int p3) => Log("LogUserLoggedIn", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2, ["p3"] = p3 });
        public static void LogUserLoggedInFromUrl() => Log("LogUserLoggedInFromUrl");
        public static void LogUserLoggedOut(object p1, object p2, int p3) => Log("LogUserLoggedOut", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2, ["p3"] = p3 });
        public static void LogUserSignedUp(object p1, object p2, object p3) => Log("LogUserSignedUp", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2, ["p3"] = p3 });
        public static void LogViewJigInBrowserButtonClicked() => Log("LogViewJigInBrowserButtonClicked");
        public static void LogViewJigInDeviceButtonClicked() => Log("LogViewJigInDeviceButtonClicked");
        public static void LogViewQRCodeInARClicked(bool p1, string p2) => Log("LogViewQRCodeInARClicked", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2 });
        public static void LogViewerEventPopupUpgradeClicked() => Log("LogViewerEventPopupUpgradeClicked");
        public static void LogViewerEventUpgradePopupShown() => Log("LogViewerEventUpgradePopupShown");
        public static void LogWelcomeStepSeen(int p1) => Log("LogWelcomeStepSeen", new Dictionary<string, object> { ["p1"] = p1 });
        public static void NotificationBannerClicked(string p1, string p2, string p3) => Log("NotificationBannerClicked", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2, ["p3"] = p3 });
        public static void NotificationBannerClosed(string p1, string p2, string p3) => Log("NotificationBannerClosed", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2, ["p3"] = p3 });
        public static void NotificationBannerShown(string p1, string p2, string p3) => Log("NotificationBannerShown", new Dictionary<string, object> { ["p1"] = p1, ["p2"] = p2, ["p3"] = p3 });
        public static void ViewInARButtonClicked(bool p1) => Log("ViewInARButtonClicked", new Dictionary<string, object> { ["p1"] = p1 });
        public static void ViewInVisionProButtonClicked(string p1) => Log("ViewInVisionProButtonClicked", new Dictionary<string, object> { ["p1"] = p1 });
        public static void ViewingModeButtonClicked(string p1) => Log("ViewingModeButtonClicked", new Dictionary<string, object> { ["p1"] = p1 });

        static void Send(string name, Dictionary<string, object> parameters)
        {
            // An object goes as its values (its JSON), not its type's name; a value that holds itself (a Vector3's normalized) once.
            parameters = parameters?.ToDictionary(p => p.Key, p => p.Value is null or string or ValueType ? p.Value : Newtonsoft.Json.JsonConvert.SerializeObject(p.Value,
                new Newtonsoft.Json.JsonSerializerSettings { ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore }));
            AnalyticsManager.LogActivity(name, parameters);
            SegmentManager.Instance?.Track(name, parameters == null ? null : new Dictionary<string, object>(parameters));
        }
    
    }
}
