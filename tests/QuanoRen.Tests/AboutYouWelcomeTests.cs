using System;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using QuanoRen.UI;
using Xunit;

namespace QuanoRen.Tests
{
    public class AboutYouWelcomeTests
    {
        const string SignUp = "SignUpOverlay/SignupPanelController/", Form = "MainCanvasController/UserInfoFormController/";

        // Signs up through the web view, as SignInLinkTests does, and lands on the "about you" form.
        static string SignedUp(string email)
        {
            string opened = TestPlayer.Run("frames 60", $"type {SignUp}EmailInputField {email}", $"click {SignUp}SignupButton", "frames 10");
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            string redirect = http.GetAsync(Regex.Match(opened, "OpenURL: (\\S+)").Groups[1].Value).Result.Headers.Location.OriginalString;
            return TestPlayer.Run($"link {redirect}", "frames 300");
        }

        [Fact]
        public void SignUpIsLoggedThenTheAboutYouFormChecksSavesTheProfileRenamesTheTeamAndFinishes()
        {
            TestPlayer.Start();
            // The form stays hidden until a new account's first sign-in shows it.
            Assert.False(UIController.Instance.MainCanvasController.UserInfoFormController.gameObject.activeSelf);
            string signedUp = SignedUp("h10ann@example.com");
            // The first sign-in of a new account is logged as a sign-up, after identify, and sent to the server.
            int logged = signedUp.IndexOf("Analytics: UserSignedUp");
            Assert.True(logged > signedUp.IndexOf("/v1/identify") && signedUp.IndexOf("/v1/track", logged) > 0, signedUp);
            Assert.Equal("h10ann@example.com", QuanoRen.Analytics.JigAnalytics.Events.Last(e => e.Name == "UserSignedUp").Parameters["p1"]);

            var form = UIController.Instance.MainCanvasController.UserInfoFormController;
            Assert.True(form.gameObject.activeInHierarchy);

            string refused = TestPlayer.Run($"type {Form}FirstNameInputField 4nn!", $"click {Form}ContinueButton", "frames 5", "screen");
            Assert.Contains(Form + "FirstNameInputField/StatusText: Please enter a valid name", refused);
            // The checks go in order and stop at the first field that fails.
            string required = TestPlayer.Run($"type {Form}FirstNameInputField Ann", $"click {Form}ContinueButton", "frames 5", "screen");
            Assert.Contains(Form + "LastNameInputField/StatusText: This field is required", required);
            Assert.DoesNotContain(Form + "FirstNameInputField/StatusText", required);

            var role = QuanoRen.Core.UserProfileAttributes.UserRoles[1].Name;
            string links = TestPlayer.Run($"type {Form}LastNameInputField O'Hara", $"type {Form}OrgNameInputField Pumps Ltd", $"click {Form}UsecaseDropdown", "click Item 0: Training",
                $"click {Form}RoleDropdown", $"click Item 1: {role}", $"click {Form}TermsCheckbox",
                $"click {Form}TermsLink", $"click {Form}PrivacyLink", $"click {Form}ContinueButton", "frames 120", "screen");
            Assert.Contains("OpenURL: https://link.vendor.example/e/terms", links);
            Assert.Contains("OpenURL: https://www.vendor.example/privacy-policy", links);
            Assert.Equal("Pumps Ltd", AccountManager.Instance.CurrentTenant.Name);
            Assert.Contains("HomeBarPanelController_IPAD/TenantNameLabel: Pumps Ltd", links);

            // The profile's attributes reached the server, and the profile is complete.
            var saved = AccountManager.Instance.UserProfileAttributes;
            Assert.True(saved.HasCompletedUserProfile);
            var read = new HttpRequestMessage(HttpMethod.Get, Environment.GetEnvironmentVariable("QUANOREN_API_URL") + "/user");
            read.Headers.Add("Authorization", "Bearer " + Security.AuthToken);
            Assert.Contains("O'Hara", new HttpClient().Send(read).Content.ReadAsStringAsync().Result);
            Assert.Equal(("Ann", "O'Hara", "Pumps Ltd", "Training", role), (saved.SignupFirstName, saved.SignupLastName, saved.SignupOrganisationName, saved.SignupUsecase, saved.SignupRole));
        }

        // Opening the form's second list closes the first, and a click elsewhere closes the open one.
        [Fact]
        public void TheFormsListsOpenOneAtATimeAndAClickElsewhereClosesThem()
        {
            TestPlayer.Start();
            SignedUp("h10bea@example.com");
            string second = TestPlayer.Run($"click {Form}UsecaseDropdown", $"click {Form}RoleDropdown", "frames 5", "screen");
            Assert.Contains(Form + "RoleDropdown/Dropdown List/Item 0: ", second);
            Assert.DoesNotContain(Form + "UsecaseDropdown/Dropdown List", second);
            string elsewhere = TestPlayer.Run($"click {Form}FirstNameInputField", "frames 5", "screen");
            Assert.DoesNotContain("Dropdown List", elsewhere);
        }

        [Fact]
        public void TheAboutYouFormHomeShowsClosesOnceContinueHasSavedAndStaysClosedAtTheNextSignIn()
        {
            TestPlayer.Start();
            string[] signIn = { $"type {SignUp}EmailInputField h10ivy@example.com", $"type {SignUp}PasswordInputField secret", $"click {SignUp}SubmitButton", "frames 300" };
            TestPlayer.Run(signIn.Prepend("frames 60").ToArray());
            var form = UIController.Instance.MainCanvasController.UserInfoFormController;
            Assert.True(form.gameObject.activeInHierarchy);
            // A field left empty keeps the form open.
            string required = TestPlayer.Run($"type {Form}FirstNameInputField Ivy", $"type {Form}OrgNameInputField Pumps Ltd", $"click {Form}UsecaseDropdown", "click Item 1: Sales",
                $"click {Form}RoleDropdown", "click Item 1: Engineering", $"click {Form}TermsCheckbox", $"click {Form}ContinueButton", "frames 5", "screen");
            Assert.Contains(Form + "LastNameInputField/StatusText: This field is required", required);
            string saved = TestPlayer.Run($"type {Form}LastNameInputField Lee", $"click {Form}ContinueButton", "frames 120", "screen");
            Assert.True(AccountManager.Instance.UserProfileAttributes.HasCompletedUserProfile);
            Assert.False(form.gameObject.activeSelf);
            Assert.DoesNotContain(Form, saved);

            TestPlayer.Run("click HomeBarPanelController_IPAD/AppOptionsButton", "frames 30", "click HomeSideBarController/AppOptionsPanelController/LogoutButton", "frames 300");
            TestPlayer.Run(signIn);
            Assert.True(Security.IsLoggedIn());
            Assert.False(form.gameObject.activeSelf);
        }
    }
}
