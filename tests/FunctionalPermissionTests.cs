using VALRELIO.Auth.Permission.Caching;
using Xunit;

namespace VALRELIO.Auth.Permission.Tests
{
    public class FunctionalPermissionTests
    {
        [Fact]
        public void UserWithoutPermission_IsDenied_WithUserFormAndItemAlias()
        {
            Scenario.SignIn("bob");
            var e = Scenario.Denied<VALRELIOPermissionException>("PMS000001", () => Scenario.Invoke(Scenario.Orders, "Delete", 1));
            Assert.Equal("当前用户【bob】没有执行【订单.删除】的功能权限", e.Message);
        }
    }
}
