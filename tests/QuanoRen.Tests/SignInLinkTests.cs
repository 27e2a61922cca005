using System;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using QuanoRen.UI;
using UnityEngine;
using Xunit;

namespace QuanoRen.Tests
{
    public class SignInLinkTests
    {
        const string SignUp = "SignUpOverlay/SignupPanelController/";
        static readonly string Api = Environment.GetEnvironmentVariable("QUANOREN_API_URL");

        [Fact]
        public void SignInFromALinkCarryingAToken()
        {
            TestPlayer.Start();
            using var http = new HttpClient();
            var reply = http.PostAsync(Api + "/oauth/token", new StringContent("{\"username\":\"ben@example.com\",\"password\":\"x\"}")).Result;
            string token = Regex.Match(reply.Content.ReadAsStringAsync().Result, "\"access_token\":\"([^\"]+)\"").Groups[1].Value;

            string refused = TestPlayer.Run("frames 60", "link quanoren://open?email=ben%40example.com&token=expired", "frames 60", "screen");
            Assert.Contains("The saved sign-in is no longer valid", refused);
            Assert.Contains(SignUp + "PageHeaderText", refused);

            string signedIn = TestPlayer.Run($"link quanoren://open?email=ben%40example.com&token={token}", "frames 300", "screen");
            Assert.Contains("HTTP Get " + Api + "/me/jigs/v2", signedIn);
            Assert.DoesNotContain(SignUp, signedIn);
            string screen = TestPlayer.Run("click HomeBarPanelController_IPAD/AppOptionsButton", "frames 30", "screen");
            Assert.True(Security.IsLoggedIn());
            Assert.Equal("ben@example.com", AccountManager.Instance.Email);
            Assert.Contains("AppOptionsPanelController/EmailLabel: ben@example.com", screen);
        }

        [Fact]
        public void SignUpThroughTheWebViewThenTheAboutYouFormShows()
        {
            TestPlayer.Start();
            string opened = TestPlayer.Run("frames 60", $"type {SignUp}EmailInputField fay@example.com", $"click {SignUp}SignupButton", "frames 10");
            string page = Regex.Match(opened, "OpenURL: (\\S+)").Groups[1].Value;
            Assert.Contains("screen_hint=signup", page);

            // The web view's page: the identity provider signs the user up and redirects back to the app.
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            string redirect = http.GetAsync(page).Result.Headers.Location.OriginalString;
            TestPlayer.Run($"link {redirect}", "frames 300");

            Assert.True(Security.IsLoggedIn());
            Assert.Equal("fay@example.com", AccountManager.Instance.Email);
            var form = UIController.Instance.MainCanvasController.UserInfoFormController;
            Assert.True(form.gameObject.activeInHierarchy);
            var roles = Runner.FindObject("MainCanvasController/UserInfoFormController/RoleDropdown").GetComponent<SimpleDropdown>();
            Assert.Equal(QuanoRen.Core.UserProfileAttributes.UserRoles.Select(r => r.Name), roles.options.Select(o => o.text));
        }

        [Fact]
        public void TheSignInFormsSocialButtonsAndLinksOpenTheirPagesAndItsTextSwitchesToTheEuLogin()
        {
            TestPlayer.Start();
            string opened = TestPlayer.Run("frames 60", $"click {SignUp}SocialLayout/GoogleButton", "frames 10", $"click {SignUp}ForgotPasswordLink",
                $"click {SignUp}EnvironmentSwitcherText", "frames 5", "screen");
            Assert.Contains("/authorize?response_type=code&redirect_uri=quanoren%3A%2F%2Fauth&connection=Google", opened);
            Assert.Contains("/public/workshop-login.html?mode=forgotpassword", opened);
            Assert.Contains("PageHeaderText: Log in with your QuanoRen EU account", opened);
        }
    }
}
