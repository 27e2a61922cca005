using System;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using QuanoRen.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace QuanoRen.Tests
{
    public class AboutYouWelcomeTests
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        const string SignUp = "SignUpOverlay/SignupPanelController/", Form = "MainCanvasController/UserInfoFormController/";

        // What the scene holds and the stand-in cannot know: buttons the inspector wires to a component's handlers
        // (On<Name>Clicked() becomes a button <Name> under the component's object).
        static void SceneButtons(MonoBehaviour owner, params string[] handlers) => SceneButtons(owner, owner.transform, handlers);

        static void SceneButtons(MonoBehaviour owner, Transform parent, params string[] handlers)
        {
            foreach (string handler in handlers)
            {
                var onClick = (Action)Delegate.CreateDelegate(typeof(Action), owner, handler);
                var button = new GameObject(handler.Substring(2, handler.Length - 9), typeof(RectTransform), typeof(Button)).GetComponent<Button>();
                button.transform.SetParent(parent, false);
                button.onClick.AddListener(() => onClick());
            }
        }

        // Signs up through the web view, as SignInLinkTests does, and lands on the "about you" form.
        static string SignedUp(string email)
        {
            string opened = TestPlayer.Run("frames 60", $"type {SignUp}EmailInputField {email}", $"click {SignUp}SignupButton", "frames 10");
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            string redirect = http.GetAsync(Regex.Match(opened, "OpenURL: (\\S+)").Groups[1].Value).Result.Headers.Location.OriginalString;
            return TestPlayer.Run($"link {redirect}", "frames 300");
        }

        [Fact]
        public void SignUpIsLoggedThenTheAboutYouFormChecksTabsSavesTheProfileRenamesTheTeamAndFinishes()
        {
            TestPlayer.Start();
            string signedUp = SignedUp("h10ann@example.com");
            // The first sign-in of a new account is logged as a sign-up, after identify, and sent to the server.
            int logged = signedUp.IndexOf("Analytics: UserSignedUp");
            Assert.True(logged > signedUp.IndexOf("/v1/identify") && signedUp.IndexOf("/v1/track", logged) > 0, signedUp);
            Assert.Equal("h10ann@example.com", QuanoRen.Analytics.JigAnalytics.Events.Last(e => e.Name == "UserSignedUp").Parameters["p1"]);

            var form = UIController.Instance.MainCanvasController.UserInfoFormController;
            Assert.True(form.gameObject.activeInHierarchy);
            SceneButtons(form, "OnContinueButtonClicked", "OnTermsLinkClicked", "OnPrivacyLinkClicked");
            // The scene's use-case choices and layout: last name to the right of first name.
            var usecase = Runner.FindObject(Form + "UsecaseDropdown").GetComponent<SimpleDropdown>();
            usecase.JigOptions.Options.Add(new SimpleDropDownOption("Training"));
            usecase.RefreshOptionsFromJigOptions();
            Runner.FindObject(Form + "LastNameInputField").transform.position = Runner.FindObject(Form + "FirstNameInputField").transform.position + new Vector3(40, 0, 0);
            bool finished = false;
            form.OnFinished += () => finished = true;

            // Tab from the first field moves to the next on its right.
            TestPlayer.Run("frames 2", "key Tab");
            Assert.Equal("LastNameInputField", UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject.name);

            string refused = TestPlayer.Run($"type {Form}FirstNameInputField 4nn!", $"click {Form}ContinueButton", "frames 5", "screen");
            Assert.Contains(Form + "FirstNameInputField/StatusText: Please enter a valid name", refused);
            // The checks go in order and stop at the first field that fails.
            string required = TestPlayer.Run($"type {Form}FirstNameInputField Ann", $"click {Form}ContinueButton", "frames 5", "screen");
            Assert.Contains(Form + "LastNameInputField/StatusText: This field is required", required);
            Assert.DoesNotContain(Form + "FirstNameInputField/StatusText", required);
            Assert.False(finished);

            var role = QuanoRen.Core.UserProfileAttributes.UserRoles[1].Name;
            Runner.FindObject(Form + "RoleDropdown").GetComponent<SimpleDropdown>().value = 1;
            usecase.value = 0;
            Runner.FindObject(Form + "TermsCheckbox").GetComponent<SimpleCheckbox>().isOn = true;
            string links = TestPlayer.Run($"type {Form}LastNameInputField O'Hara", $"type {Form}OrgNameInputField Pumps Ltd",
                $"click {Form}TermsLink", $"click {Form}PrivacyLink", $"click {Form}ContinueButton", "frames 120", "screen");
            Assert.Contains("OpenURL: https://link.vendor.example/e/terms", links);
            Assert.Contains("OpenURL: https://www.vendor.example/privacy-policy", links);
            Assert.True(finished);
            Assert.Equal("Pumps Ltd", AccountManager.Instance.CurrentTenant.Name);
            Assert.Contains("HomeBarPanelController_IPAD/TenantNameLabel: Pumps Ltd", links);

            // The profile's attributes reached the server: a fresh read has them, and the profile is complete.
            var saved = AccountManager.Instance.UserProfileAttributes;
            Assert.True(saved.HasCompletedUserProfile);
            AccountManager.Instance.UserProfileAttributes = null;
            string read = null;
            ServerManager.Instance.GetUserProfile(true, (profile, error) => read = error + profile);
            TestPlayer.Run("frames 5");
            Assert.Contains("O'Hara", read);
            Assert.Equal(("Ann", "O'Hara", "Pumps Ltd", "Training", role), (saved.SignupFirstName, saved.SignupLastName, saved.SignupOrganisationName, saved.SignupUsecase, saved.SignupRole));
        }

        // The welcome carousel as a scene holds it (nothing in the code makes or shows it): its steps with their
        // illustration, title and text, each step's OnStepReached event logging the step, the last one showing the
        // tutorial buttons.
        static WelcomePanelController SceneWelcome(params string[] titles)
        {
            var go = new GameObject("WelcomePanelController", typeof(RectTransform));
            go.SetActive(false);
            go.transform.SetParent(UIController.Instance.MainCanvasController.transform, false);
            var panel = go.AddComponent<WelcomePanelController>();
            Type stepType = typeof(WelcomePanelController).GetNestedType("WelcomeStep", BindingFlags.NonPublic);
            var steps = Array.CreateInstance(stepType, titles.Length);
            for (int i = 0; i < titles.Length; i++)
            {
                var art = new GameObject("Illustration" + i, typeof(RectTransform), typeof(CanvasGroup));
                art.SetActive(false);
                art.transform.SetParent(go.transform, false);
                var image = new GameObject("Image", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
                image.transform.SetParent(art.transform, false);
                object step = Activator.CreateInstance(stepType);
                int index = i;
                var reached = new UnityEngine.Events.UnityEvent();
                reached.AddListener(() => panel.OnStepReached(index));
                if (i == titles.Length - 1) reached.AddListener(panel.SetButtonPanel);
                var values = new (string, object)[]
                {
                    ("Illustration", new WelcomePanelController.Illustration { CanvasGroup = art.GetComponent<CanvasGroup>(), Rect = (RectTransform)art.transform, Images = new[] { image },
                        InTarget = new[] { Vector2.zero }, OutTarget = new[] { new Vector2(-400, 0) } }),
                    ("MovingCurve", AnimationCurve.Linear(0, 0, 1, 1)), ("MoveInDuration", 0.5f), ("MoveOutDuration", 0.5f),
                    ("Title", titles[i]), ("Description", "About " + titles[i]), ("OnStepReached", reached),
                };
                foreach (var (field, value) in values) stepType.GetField(field).SetValue(step, value);
                steps.SetValue(step, i);
            }
            typeof(WelcomePanelController).GetField("_step", Any).SetValue(panel, steps);
            var tutorial = (GameObject)typeof(WelcomePanelController).GetField("_tutorialButtonPanel", Any).GetValue(panel);
            tutorial.SetActive(false);
            SceneButtons(panel, tutorial.transform, "OnTutorialButtonClicked");
            go.SetActive(true);
            return panel;
        }

        [Fact]
        public void WelcomeCarouselStepsThroughThenStartsTheTutorialOrSkips()
        {
            TestPlayer.Start();
            const string W = "MainCanvasController/WelcomePanelController/";
            var panel = SceneWelcome("Build", "Share", "Learn");
            string first = TestPlayer.Run("frames 60", "screen");
            Assert.Contains(W + "TitleLabel: Build", first);
            Assert.Contains(W + "DescriptionLabel: About Build", first);

            string second = TestPlayer.Run($"click {W}NextButton", "frames 60", "screen");
            Assert.Contains(W + "TitleLabel: Share", second);
            Assert.True(Runner.FindObject(W + "Illustration1").activeSelf);
            Assert.Equal(0f, Runner.FindObject(W + "Illustration0").GetComponent<CanvasGroup>().alpha);
            TestPlayer.Run($"click {W}NextButton", "frames 60");
            // The last step: Next gives way to the tutorial and skip buttons; each step was logged once.
            Assert.False(Runner.FindObject(W + "NextButton")?.activeSelf ?? false);
            Assert.NotNull(Runner.FindObject(W + "TutorialButtonPanel/TutorialButton"));
            Assert.NotNull(Runner.FindObject(W + "SkipTutorialButton"));
            Assert.Equal(new object[] { 0, 1, 2 }, QuanoRen.Analytics.JigAnalytics.Events.Where(e => e.Name == "WelcomeStepSeen").Select(e => e.Parameters["p1"]));

            // On the desktop the tutorial button marks the tutorial seen; skipping hides the carousel as seen.
            TestPlayer.Run($"click {W}TutorialButtonPanel/TutorialButton", "frames 10");
            Assert.True(UIController.Instance.TutoController.HasSeenTutorial);
            Assert.False(PlayerPrefs.HasKey("hasSeenWelcomePanel"));
            TestPlayer.Run($"click {W}SkipTutorialButton", "frames 10");
            Assert.False(panel.gameObject.activeSelf);
            Assert.Equal(1, PlayerPrefs.GetInt("hasSeenWelcomePanel"));
        }
    }
}
