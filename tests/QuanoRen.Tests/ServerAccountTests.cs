using QuanoRen.Core.Authorization.Permission;
using QuanoRen.Core.Authorization.Token;
using Xunit;

namespace QuanoRen.Tests
{
    public class ServerAccountTests
    {
        [Fact]
        public void TokenClaimsGrantOnlyTheirActions()
        {
            var permissions = TokenPermissions.Parse(new[] { "jigs:view", "jigs:edit", "library:view", "nonsense", "tenant:fly" });

            Assert.True(permissions.HasPermission(TokenPermission.jigs, PermissionsAction.edit));
            Assert.False(permissions.HasPermission(TokenPermission.jigs, PermissionsAction.delete));
            Assert.False(permissions.HasPermission(TokenPermission.tenant));
            Assert.Equal(2, permissions.permissions.Count);
        }

        [Fact]
        public void TeamEditingNeedsTeamAccessAndGoesWithIt()
        {
            var association = new TenantAssociation();

            association.SetSharingPermission(ShareSetting.TEAM_CAN_EDIT, true);
            Assert.True(association.TeamCanView && association.TeamCanEdit);

            association.SetSharingPermission(ShareSetting.TEAM_CAN_VIEW, false);
            Assert.Empty(association.Permissions);
        }
    }
}
