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
        const string SignUp = "CreatePanelController/SignupPanelController/", Form = "MainCanvasController/UserInfoFormController/";

        // What the scene holds and the stand-in cannot know: buttons the inspector wires to a component's handlers
        // (On<Name>Clicked() becomes a button <Name> under the component's object).
        static void SceneButtons(MonoBehaviour owner, params string[] handlers)
        {
            foreach (string handler in handlers)
            {
                var onClick = (Action)Delegate.CreateDelegate(typeof(Action), owner, handler);
                var button = new GameObject(handler.Substring(2, handler.Length - 9), typeof(RectTransform), typeof(Button)).GetComponent<Button>();
                button.transform.SetParent(owner.transform, false);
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
    }
}
