using System;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using UnityEngine;
using Xunit;

namespace QuanoRen.Tests
{
    public class ViewerTests
    {
        const string Hud = "ArUIPanelController/";
        const string SignIn = "MainCanvasController/SignupPanelController/";

        // A jig someone else made, on the server, shared with anyone who has its link.
        static string OthersJig(string owner, string name)
        {
            using var http = new HttpClient { BaseAddress = new Uri(Environment.GetEnvironmentVariable("QUANOREN_API_URL")) };
            var token = JsonNode.Parse(http.PostAsync("/oauth/token", new StringContent("{\"username\":\"" + owner + "\",\"password\":\"x\"}", Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result)["access_token"].ToString();
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            return JsonNode.Parse(http.PostAsync("/me/jigs/v4", new StringContent("{\"JigMetaData\":{\"ProjectName\":\"" + name + "\"},\"JigStageData\":{\"Stages\":[{},{}]}}", Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result)["id"].ToString();
        }

        [Fact]
        public void AJigOpenedByItsLinkIsViewedFlatOnADesktopWithTheHudsStepsAndBackGoesHome()
        {
            TestPlayer.Start();
            string id = OthersJig("h19maker@x.com", "Pump");
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField h19viewer@x.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300");
            string viewer = TestPlayer.Run($"link quanoren://open?jig={id}", "frames 120", "screen");
            var game = GameManager.Instance;
            Assert.True(game.IsJigLoaded && game.ViewOnly);
            Assert.Equal(GameManager.AppView.View, game.CurrentView);
            Assert.Equal(ARManager.ViewingMode.Flat, ARManager.Instance.CurrentMode);
            Assert.Contains("ArUIPanelController/StageCountLabel: 1 of 2", viewer);

            Assert.Contains("ArUIPanelController/StageCountLabel: 2 of 2", TestPlayer.Run($"click {Hud}NextButton", "frames 60", "screen"));
            Assert.Contains("ArUIPanelController/StageCountLabel: 1 of 2", TestPlayer.Run($"click {Hud}PreviousButton", "frames 60", "screen"));

            string home = TestPlayer.Run($"click {Hud}BackButton", "frames 120");
            Assert.Contains("Analytics: JigViewed", home);
            Assert.Equal(ARManager.ViewingMode.Off, ARManager.Instance.CurrentMode);
            Assert.Equal(GameManager.AppView.Home, game.CurrentView);
            Assert.False(game.IsJigLoaded);
        }

        [Fact]
        public void TheHdGraphicsPreferenceIsAppliedAtStart()
        {
            TestPlayer.Fresh();
            PlayerPrefs.SetInt("hdGraphics", 1);
            Runner.Start(System.Reflection.Assembly.Load("QuanoRen"));
            TestPlayer.Run("frames 10");
            Assert.Equal(QuanoRen.Core.GraphicsQuality.High, QuanoRen.Core.SettingsManager.Graphics.CurrentQuality);
        }

        // On a device the viewer starts in AR (the stand-in's session) at the AR frame rate; the viewing-mode button
        // switches to flat at the standard rate and back.
        [Fact]
        public void OnADeviceTheViewerStartsInARAndTheViewingModeButtonSwitchesToFlatAndBack()
        {
            Application.platform = RuntimePlatform.IPhonePlayer;
            try
            {
                TestPlayer.Start();
                string id = OthersJig("h19maker@x.com", "Valve");
                TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField h19device@x.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300",
                    $"link quanoren://open?jig={id}", "frames 120");
                Assert.Equal(ARManager.ViewingMode.AR, ARManager.Instance.CurrentMode);
                Assert.Equal(GameManager.TARGET_AR_FRAME_RATE, Application.targetFrameRate);

                TestPlayer.Run($"click {Hud}ViewingModeButton", "frames 30");
                Assert.Equal(ARManager.ViewingMode.Flat, ARManager.Instance.CurrentMode);
                Assert.Equal(GameManager.TARGET_STANDARD_FRAME_RATE, Application.targetFrameRate);
                TestPlayer.Run($"click {Hud}ViewingModeButton", "frames 30");
                Assert.Equal(ARManager.ViewingMode.AR, ARManager.Instance.CurrentMode);
            }
            finally
            {
                Application.platform = RuntimePlatform.LinuxPlayer;
            }
        }
    }
}
