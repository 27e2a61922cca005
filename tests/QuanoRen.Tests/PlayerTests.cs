using UnityEngine;
using Xunit;

namespace QuanoRen.Tests
{
    public class PlayerTests
    {
        [Fact]
        public void PlayerStartsTheAppOnTheSignInScreenAndQuits()
        {
            TestPlayer.Start();
            int before = Time.frameCount;
            string screen = TestPlayer.Run("frames 300", "screen");
            Assert.Equal(before + 300, Time.frameCount);
            Assert.DoesNotContain("Exception:", screen);
            Assert.Contains("SignUpOverlay/SignupPanelController/PageHeaderText: Log in with your QuanoRen account", screen);
            Assert.Contains("SignUpOverlay/SignupPanelController/SubmitButton: Login", screen);
            Assert.False(Runner.QuitRequested);
            TestPlayer.Run("quit");
            Assert.True(Runner.QuitRequested);
        }
    }
}
