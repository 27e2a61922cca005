using UnityEngine;
using Xunit;

namespace QuanoRen.Tests
{
    public class PlayerTests
    {
        [Fact]
        public void PlayerRunsFramesShowsTheScreenAndQuits()
        {
            TestPlayer.Start();
            int before = Time.frameCount;
            TestPlayer.Run("frames 10", "screen");
            Assert.Equal(before + 10, Time.frameCount);
            Assert.False(Runner.QuitRequested);
            TestPlayer.Run("quit");
            Assert.True(Runner.QuitRequested);
        }
    }
}
