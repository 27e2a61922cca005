using System;
using System.Linq;
using System.Reflection;
using QuanoRen.Analytics;
using QuanoRen.Notification;
using QuanoRen.UI;
using SVGImporter;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace QuanoRen.Tests
{
    public class NotificationTests
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        const string SignIn = "SignUpOverlay/SignupPanelController/", B = "HomePanelController/NotificationBannerController/";

        static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, Any).GetValue(owner);

        // The banner as the scene holds it on the home panel (nothing in the code makes it): its fading panel, the
        // look of each alert type, its text's links calling the banner, and its close button.
        static NotificationBannerController SceneBanner()
        {
            var go = new GameObject("NotificationBannerController", typeof(RectTransform), typeof(CanvasGroup));
            go.SetActive(false);
            go.transform.SetParent(UIController.Instance.MainCanvasController.HomePanelController.transform, false);
            var fader = go.AddComponent<SimpleCanvasGroupFader>();
            typeof(SimpleCanvasGroupFader).GetField("_canvasGroup", Any).SetValue(fader, go.GetComponent<CanvasGroup>());
            foreach (string curve in new[] { "_showTweenEaseCurve", "_hideTweenEaseCurve" }) typeof(PanelControllerComponent).GetField(curve, Any).SetValue(fader, null);
            var banner = go.AddComponent<NotificationBannerController>();
            typeof(AnimatingPanelController).GetField("_panelControllers", Any).SetValue(banner, new PanelControllerComponent[] { fader });
            var styles = ScriptableObject.CreateInstance<NotificationStylesScriptableObject>();
            styles.NotificationStyles.Add(new NotificationStyle { AlertType = "Warning", BackgroundColour = Color.yellow });
            styles.NotificationStyles.Add(new NotificationStyle { AlertType = "Upgrade", BackgroundColour = Color.blue, ShowFeatureGateLock = true });
            typeof(NotificationBannerController).GetField("_notificationsStyleObject", Any).SetValue(banner, styles);
            typeof(NotificationBannerController).GetField("_origin", Any).SetValue(banner, "Home");
            Field<TextMeshProUGUI>(banner, "_notificationText").gameObject.AddComponent<OpenHyperLinks>().FunctionTarget = go;
            Field<SVGImage>(banner, "_closeButton").gameObject.AddComponent<Button>().onClick.AddListener(banner.OnCloseButtonClicked);
            go.SetActive(true);
            return banner;
        }

        // A notice pulled for the signed-in user, as the notification manager hands it on.
        static void Pulled(string name, string alertType, Action action = null)
        {
            PullNotificationManager.Instance.CurrentNotifications.Add(new NotificationDetails
            {
                Name = name, AlertType = alertType, Dismissible = true, NotificationAction = action,
                NotificationText = "Step timers are here. <style=link>Try them</style>",
            });
            EventManager.TriggerEvent(PullNotificationManager.UpdatedEvent);
        }

        [Fact]
        public void BannerShowsTheNextNoticeStyledWithItsLinkAndOnceClosedStaysAwayForSixDays()
        {
            TestPlayer.Start();
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField h10nia@example.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300");
            var banner = SceneBanner();
            var shown = banner.GetComponent<CanvasGroup>();
            // A free team under its limits: nothing to tell, the banner stays hidden.
            TestPlayer.Run("frames 30");
            Assert.Equal(0f, shown.alpha);

            // Never during the tutorial.
            UIController.Instance.TutoController.BeginTutorial();
            Pulled("h10Timers", "Upgrade");
            TestPlayer.Run("frames 30");
            Assert.Equal(0f, shown.alpha);
            UIController.Instance.TutoController.OnSkipTutorialButtonClicked();

            bool acted = false;
            PullNotificationManager.Instance.CurrentNotifications.Clear();
            Pulled("h10Timers", "Upgrade", () => acted = true);
            string screen = TestPlayer.Run("frames 30", "screen");
            Assert.Equal(1f, shown.alpha);
            Assert.Contains(B + "NotificationText: Step timers are here. <style=link><link=FUNC:OnNotificationClicked>Try them</link></style>", screen);
            Assert.Equal(Color.blue, Field<SVGImage>(banner, "_backgroundColorImage").color);
            Assert.True(Field<GameObject>(banner, "_featureGateProTag").activeSelf);
            Assert.False(Field<SVGImage>(banner, "_notificationIcon").gameObject.activeSelf);

            TestPlayer.Run($"click {B}NotificationText", $"click {B}CloseButton", "frames 30");
            Assert.True(acted);
            Assert.Equal(0f, shown.alpha);
            Assert.Equal(1, PlayerPrefs.GetInt("h10Timers"));
            Assert.Empty(PullNotificationManager.Instance.CurrentNotifications);
            Assert.Equal(new[] { "NotificationBannerShown", "NotificationBannerClicked", "NotificationBannerClosed" },
                JigAnalytics.Events.Where(e => e.Name.StartsWith("NotificationBanner")).Select(e => e.Name));

            // Closed: a new notice stays away this session, and comes back once six days have gone by.
            Pulled("h10Storage", "Warning");
            TestPlayer.Run("frames 30");
            Assert.Equal(0f, shown.alpha);
            // The staff's shift of the last-shown time (the notification test panel's) does nothing for a member
            // who is not staff, who never sees the panel's switch.
            NotificationBannerController.AddToLastShownNotificationTime(-7);
            EventManager.TriggerEvent(PullNotificationManager.UpdatedEvent);
            TestPlayer.Run("frames 30");
            Assert.Equal(0f, shown.alpha);
            Assert.False(Runner.FindObject("HomeSideBarController/AppOptionsPanelController/NotificationTestPanelSwitch")?.activeSelf ?? false);
            var lastShown = typeof(NotificationBannerController).GetField("_lastShownNotificationDateTime", BindingFlags.Static | BindingFlags.NonPublic);
            lastShown.SetValue(null, ((DateTime)lastShown.GetValue(null)).AddDays(-7));
            EventManager.TriggerEvent(PullNotificationManager.UpdatedEvent);
            TestPlayer.Run("frames 30");
            Assert.Equal(1f, shown.alpha);
            Assert.Equal(Color.yellow, Field<SVGImage>(banner, "_backgroundColorImage").color);
            NotificationBannerController.ResetHasShownNotification();
        }

        [Fact]
        public void DesktopUpdateCheckWithoutTheNativeUpdaterShowsNoToastAndTheToastKeepsADayBetweenPrompts()
        {
            TestPlayer.Start();
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField h10ola@example.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300");
            var toast = UIController.Instance.MainCanvasController.AutoUpdateToastNotificationController;
            Assert.False(toast.gameObject.activeSelf);

            // The native updater is absent here: the check's own no-update path runs and no toast shows.
            // (With no synchronisation context on the frame loop, the code finishes the check on the worker itself.)
            TestPlayer.Run("click HomeSideBarController/AppOptionsPanelController/CheckUpdatesButton");
            for (int i = 0; i < 200 && LoadingIndicatorCanvasController.GetLoadingIndicator("windowsUpdateCheck") != null; i++) System.Threading.Thread.Sleep(10);
            Assert.Null(LoadingIndicatorCanvasController.GetLoadingIndicator("windowsUpdateCheck"));
            TestPlayer.Run("frames 10");
            Assert.False(toast.gameObject.activeSelf);

            // The toast as the updater shows it on an update: its title and help link, and the time it was seen.
            toast.Show();
            // The scene wires the help link's label to the toast's handler.
            Field<GameObject>(toast, "_helpLinkLabel").AddComponent<Button>().onClick.AddListener(toast.OnHelpLinkClicked);
            string shown = TestPlayer.Run("frames 30", "screen", "click MainCanvasController/AutoUpdateToastNotificationController/HelpLinkLabel");
            Assert.True(toast.gameObject.activeSelf);
            Assert.Contains("AutoUpdateToastNotificationController/TitleLabel: New version available!", shown);
            Assert.Contains("OpenURL: http://www.help-portal.example/help-center/how-to-install-the-desktop-app", shown);
            var msix = UnityEngine.Object.FindObjectOfType<Msix>();
            var canPrompt = typeof(Msix).GetMethod("CanShowUpdatePopup", Any);
            Assert.False((bool)canPrompt.Invoke(msix, null));
            PlayerPrefs.SetString(AutoUpdateToastNotificationController.LastSeenKey, DateTime.UtcNow.AddHours(-25).ToString("yyyy-MM-dd HH:mm:ss"));
            Assert.True((bool)canPrompt.Invoke(msix, null));
        }
    }
}
