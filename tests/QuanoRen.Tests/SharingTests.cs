using QuanoRen.UI;
using UnityEngine;
using Xunit;

namespace QuanoRen.Tests
{
    public class SharingTests
    {
        const string SignIn = "MainCanvasController/SignupPanelController/";

        [Fact]
        public void ANewJigIsItsCreatorsToShare()
        {
            TestPlayer.Start();
            TestPlayer.Run("frames 60", $"type {SignIn}EmailInputField h16share@x.com", $"type {SignIn}PasswordInputField secret", $"click {SignIn}SubmitButton", "frames 300",
                "click CreatePanelController/CreateJigButton_IPAD", "frames 300");
            AccountManager account = AccountManager.Instance;
            Assert.Equal(account.JigUserId, DataManager.JigMetaData.OwnerUserID);
            Assert.Equal(account.CurrentTenantId, DataManager.JigMetaData.OwnerTenantID);
            Assert.True(DataManager.JigMetaData.CanShareJig());
            // The workspace's share button shows for the owner.
            var share = UITestKit.Get<UnityEngine.UI.Button>(UIController.Instance.MainCanvasController.WorkspaceController, "_shareButton");
            Assert.True(share.gameObject.activeInHierarchy);
        }
    }
}
