using QuanoRen.UI;
using UnityEngine;
using Xunit;

namespace QuanoRen.Tests
{
    public class ModelLibraryTests
    {
        const string SignIn = "MainCanvasController/SignupPanelController/";
        const string Store = "MainCanvasController/ModelStorePanelController/";

        static string OpenWorkspace(string user)
        {
            TestPlayer.Start();
            return TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField {user}@x.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300",
                "click CreatePanelController/CreateJigButton_IPAD", "frames 300");
        }

        [Fact]
        public void TheStoreOpensFromTheAddMenuAndSearchesWhenTypingStops()
        {
            string opened = OpenWorkspace("h16store");
            Assert.DoesNotContain("Exception", opened);
            string api = System.Environment.GetEnvironmentVariable("QUANOREN_API_URL");
            // Entering the workspace loads the public library (the team's needs a pro team) into the store's one grid.
            Assert.Contains($"HTTP Get {api}/tenants/v1/1/library/v2?visibility[eq]=public", opened);
            ModelStorePanelController store = UIController.Instance.MainCanvasController.ModelStorePanelController;
            Assert.True(UITestKit.Get<ScrollGridAdapter>(store, "_scrollGrid").IsInitialized);

            string shown = TestPlayer.Run("click AddToggle", "frames 30", "click LibraryItem", "frames 60");
            Assert.True(store.IsVisible);
            Assert.Contains($"HTTP Get {api}/library/categories", shown);

            string typing = TestPlayer.Run($"type {Store}SearchInputField bo", "frames 10", $"type {Store}SearchInputField bolt");
            Assert.DoesNotContain("display_name", typing);
            string stopped = TestPlayer.Run("frames 60");
            Assert.Contains("display_name[like]=%2Abolt%2A", stopped);
            Assert.DoesNotContain("%2Abo%2A", stopped);
        }
    }
}
