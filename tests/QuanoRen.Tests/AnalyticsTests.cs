using System.Linq;
using QuanoRen.Analytics;
using Xunit;

namespace QuanoRen.Tests
{
    public class AnalyticsTests
    {
        const string SignIn = "SignUpOverlay/SignupPanelController/";

        [Fact]
        public void SignInIdentifiesTheUserWithTraitsAndTracksTheEventOnTheServerStandIn()
        {
            TestPlayer.Start();
            string api = ServerIOCore.JigAPIUrl;
            string output = TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField ana@example.com", $"type {SignIn}PasswordInputField secret",
                $"click {SignIn}SubmitButton", "frames 300");

            // Identify went to the stand-in and its answer was a success: only then is the sign-in tracked.
            int identify = output.IndexOf($"HTTP Post {api}/v1/identify");
            int loggedIn = output.IndexOf("Analytics: UserLoggedIn");
            Assert.True(identify >= 0 && loggedIn > identify, output);
            Assert.Contains($"HTTP Post {api}/v1/track", output.Substring(loggedIn));
            Assert.DoesNotContain("Couldn't identify", output);
            Assert.DoesNotContain("Exception:", output);

            // The event's properties: the provider from the token and the creators of the team's user list.
            var properties = JigAnalytics.Events.Last(e => e.Name == "UserLoggedIn").Parameters;
            Assert.Equal("QuanoRenDB", properties["p2"]);
            Assert.Equal(1, properties["p3"]);

            // The traits identify sends: the user and the team read from the server.
            string traits = new SegmentIdentity().ToJson();
            Assert.Contains("\"email\":\"ana@example.com\"", traits);
            Assert.Contains("\"tenantName\":\"ana's team", traits);
        }

        // Sign-in's event sends the user's profile as its values, not its type's name, to the statistics and to Segment (at QUANOREN_SEGMENT_URL).
        [Fact]
        public void SignInsEventSendsTheUserProfilesValuesToTheStatisticsAndToSegment()
        {
            TestPlayer.Start();
            string output = TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField h28ana@example.com", $"type {SignIn}PasswordInputField secret",
                $"click {SignIn}SubmitButton", "frames 300");
            string sent = output.Substring(output.IndexOf("Analytics: UserLoggedIn"));
            Assert.Contains("/UserLoggedIn?ver=1.0.0&meta=p1,{\"SignupRole\"", sent);
            Assert.DoesNotContain("UserProfileAttributes", sent);
            Assert.Contains($"HTTP Post {System.Environment.GetEnvironmentVariable("QUANOREN_SEGMENT_URL")}/v1/track", sent);
        }
    }
}
