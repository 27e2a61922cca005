using System;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using QuanoRen.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace QuanoRen.Tests
{
    public class OnboardingTests
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        // What the scene holds and the stand-in cannot know: the onboarding panel's pages in their order (the first
        // showing, the others hidden until slid in), each with its buttons wired as the inspector wires them.
        static OnboardingPanelController ScenePages(params Type[] pages)
        {
            var panel = UIController.Instance.MainCanvasController.OnboardingPanelController;
            foreach (Type type in pages)
            {
                var go = new GameObject(type.Name.Replace("Controller", ""), typeof(RectTransform));
                go.SetActive(false);
                var page = (OnboardingPageController)go.AddComponent(type);
                go.transform.SetParent(panel.transform, false);
                foreach (MethodInfo m in type.GetMethods().Where(m => m.Name.EndsWith("ButtonClicked") && m.GetParameters().Length == 0 && m.DeclaringType == type))
                {
                    var button = new GameObject(m.Name.Substring(2, m.Name.Length - 9), typeof(RectTransform), typeof(Button)).GetComponent<Button>();
                    button.transform.SetParent(go.transform, false);
                    button.onClick.AddListener(() => m.Invoke(page, null));
                }
                panel.Pages.Add(page);
                go.SetActive(panel.Pages.Count == 1);
            }
            return panel;
        }

        // The example page's tiles, as prefabs of the scene: each tile's jig and use case.
        static void SceneTiles(OnboardingJigExamplePageController page, params (string jigId, string usecase)[] tiles)
        {
            var prefabs = new GameObject("TilePrefabs");
            prefabs.SetActive(false);
            var list = (System.Collections.Generic.List<GameObject>)typeof(OnboardingJigExamplePageController).GetField("_jigTiles", Any).GetValue(page);
            foreach (var (jigId, usecase) in tiles)
            {
                var tile = new GameObject("Tile" + usecase, typeof(RectTransform), typeof(SimpleToggle));
                tile.transform.SetParent(prefabs.transform, false);
                var controller = tile.AddComponent<JigPreviewTileController>();
                typeof(JigPreviewTileController).GetField("_jigId", Any).SetValue(controller, jigId);
                typeof(JigPreviewTileController).GetField("_usecase", Any).SetValue(controller, usecase);
                list.Add(tile);
            }
        }

        // A jig someone shared by link, on the server.
        static string SharedJig(string name)
        {
            using var http = new HttpClient { BaseAddress = new Uri(Environment.GetEnvironmentVariable("QUANOREN_API_URL")) };
            var token = JsonNode.Parse(http.PostAsync("/oauth/token", new StringContent("{\"username\":\"maker@example.com\",\"password\":\"x\"}", Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result)["access_token"].ToString();
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            string body = "{\"JigMetaData\":{\"ProjectName\":\"" + name + "\"}}";
            return JsonNode.Parse(http.PostAsync("/me/jigs/v4", new StringContent(body, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result)["id"].ToString();
        }

        [Fact]
        public void PagesGoNextBackAndToAPageOpenTheChosenExampleAndBookADemoOrSkip()
        {
            TestPlayer.Start();
            const string SignIn = "SignUpOverlay/SignupPanelController/", P = "OnboardingPanelController/";
            string pump = SharedJig("Pump");
            var panel = ScenePages(typeof(OnboardingLandingPageController), typeof(OnboardingJigExamplePageController), typeof(OnboardingCalendarPageController));
            SceneTiles((OnboardingJigExamplePageController)panel.Pages[1], ("Tr41n1ng", "Training"), (pump, "Sales"));
            Assert.True(TestPlayer.Run("frames 60") != null && panel.IsVisible);
            string examples = TestPlayer.Run($"type {SignIn}EmailInputField olga@example.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300",
                $"click {P}OnboardingLandingPage/ContinueButton", "frames 30", "screen");
            Assert.False(panel.Pages[0].gameObject.activeSelf);
            Assert.Contains("OnboardingJigExamplePage/TagText: Training", examples);
            Assert.Contains("OnboardingJigExamplePage/Header: Jigs are compelling", examples);

            string chosen = TestPlayer.Run($"click {P}OnboardingJigExamplePage/ExamplesHorizontalLayoutGroup/TileSales(Clone)", "screen", $"click {P}OnboardingJigExamplePage/ViewJigButton", "frames 120");
            Assert.Contains("OnboardingJigExamplePage/TagText: Sales", chosen);
            Assert.True(GameManager.Instance.IsJigLoaded && GameManager.Instance.IsViewingExampleJig);
            Assert.Equal(pump, DataManager.Instance.JigData.JigMetaData.Id);
            Assert.False(panel.gameObject.activeSelf);

            panel.ExitExampleJig();
            TestPlayer.Run("frames 30", $"click {P}OnboardingJigExamplePage/BackButton", "frames 30");
            Assert.True(panel.Pages[0].gameObject.activeSelf && !panel.Pages[1].gameObject.activeSelf);
            panel.GoToPage(2);
            string booked = TestPlayer.Run("frames 30", $"click {P}OnboardingCalendarPage/BookDemoButton", $"click {P}OnboardingCalendarPage/LaterButton", "frames 30");
            Assert.Contains("demo-booking.example/e/book-a-demo", booked);
            Assert.True(AccountManager.Instance.UserProfileAttributes.HasCompletedOnboarding);
            Assert.False(panel.IsVisible);

            // Onboarding completed on the profile: the next sign-in marks it seen, and the next start does not show it.
            TestPlayer.Run("click HomeBarPanelController_IPAD/AppOptionsButton", "frames 30", "click HomeSideBarController/AppOptionsPanelController/LogoutButton", "frames 300", $"type {SignIn}EmailInputField olga@example.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300");
            Assert.Equal(1, PlayerPrefs.GetInt("hasSeenWelcomePanel"));
            Runner.Reset();
            Runner.Start(Assembly.Load("QuanoRen"));
            TestPlayer.Run("frames 60");
            Assert.False(UIController.Instance.MainCanvasController.OnboardingPanelController.IsVisible);
        }
    }
}
