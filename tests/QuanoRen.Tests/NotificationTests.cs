using System;
using System.Net.Http;
using QuanoRen.UI;
using UnityEngine;
using Xunit;

namespace QuanoRen.Tests
{
    public class NotificationTests
    {
        const string SignIn = "SignUpOverlay/SignupPanelController/", B = "HomePanelController/NotificationBannerController/";

        // A team over its plan's jig limit is warned by the home panel's banner: its link opens the upgrade popup, and once
        // closed the notice is seen and the banner stays hidden.
        [Fact]
        public void OverTheJigLimitTheBannerWarnsWithItsLinkAndOnceClosedTheNoticeIsSeen()
        {
            TestPlayer.Start();
            string api = Environment.GetEnvironmentVariable("QUANOREN_API_URL");
            var http = new HttpClient();
            string reply = http.PostAsync(api + "/oauth/token", new StringContent("{\"username\":\"notice27@x.com\",\"password\":\"x\"}")).Result.Content.ReadAsStringAsync().Result;
            string token = System.Text.RegularExpressions.Regex.Match(reply, "\"access_token\":\"([^\"]+)\"").Groups[1].Value;
            // Two jigs made on another device, then a plan of one.
            for (int i = 0; i < 2; i++)
            {
                var save = new HttpRequestMessage(HttpMethod.Post, api + "/me/jigs/v4") { Content = new StringContent("{\"JigMetaData\":{\"ProjectName\":\"Jig\"}}") };
                save.Headers.Add("Authorization", "Bearer " + token);
                http.Send(save).EnsureSuccessStatusCode();
            }
            QuanoRen.Server.Host.SetTeamJigLimit("notice27@x.com", 1);
            string screen = TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField notice27@x.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300", "screen");
            var shown = Runner.FindObject(B.TrimEnd('/')).GetComponent<CanvasGroup>();
            Assert.Equal(1f, shown.alpha);
            Assert.Contains(B + "NotificationText: Your team is over its plan's Jig limit. <style=link><link=FUNC:OnNotificationClicked>Upgrade your plan</link></style>", screen);

            string upgrade = TestPlayer.Run($"click {B}NotificationText", "frames 30", "screen");
            Assert.Contains("GenericUpgradeDriverPopupController/TitleLabel: It's time to upgrade your plan", upgrade);
            Assert.Contains("Analytics: NotificationBannerClicked", upgrade);
            Assert.Contains("Analytics: NotificationBannerClosed", TestPlayer.Run($"click {B}CloseButton", "frames 30"));
            Assert.Equal(0f, shown.alpha);
            Assert.Equal(1, PlayerPrefs.GetInt(QuanoRen.Notification.PullNotificationManager.JigLimitExceeded));
        }

        [Fact]
        public void DesktopUpdateCheckWithoutTheNativeUpdaterShowsNoToast()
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
        }
    }
}
