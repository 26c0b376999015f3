/*
 * Exercises functional-permission checks on service calls. Each test signs a user in through the
 * Scenario helper, invokes an operation on an order service, and asserts whether the call returns
 * its value or is denied with a given code and message. The tests also touch shared static state:
 * the session context, the request's business component name, the adapter instance and
 * thread-local mode. The last two tests put the request name, adapter and mode back in finally
 * blocks.
 */
using System;
using VALRELIO.Auth.Permission.Caching;
using VALRELIO.Auth.Service;
using VALRELIO.Runtime.Common;
using VALRELIO.Runtime.Common.Context;
using VALRELIO.Runtime.Metadata.Engine.DynamicBizComponent;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Metadata.Model.BizComponent;
using VALRELIO.Runtime.Metadata.Model.BizForm;
using VALRELIO.Runtime.Metadata.Model.BizService;
using VALRELIO.Runtime.Metadata.Model.OperationModel;
using Xunit;

namespace VALRELIO.Auth.Permission.Tests
{
    public class FunctionalPermissionTests
    {
        /// <summary>
        /// Answers yes for every user and item, with AllAccept set, and ignores its arguments. The
        /// last test installs it to show which adapter instance is consulted.
        /// </summary>
        private class GrantAllAdapter : AbstractAuthOptServiceAdapter
        {
            public override AuthorizeInfo GetUserAuthorizeInfo(string userId, string authItemCode)
            {
                return new AuthorizeInfo { Permission = true, AllAccept = true };
            }

            public override bool GetUserOptPermission(string userId, string authItemCode)
            {
                return true;
            }
        }

        /// <summary>
        /// bob lacks the Delete item. The message names the user and the form and item labels. No
        /// AuthCodeScope may stay current after the denial.
        /// </summary>
        [Fact]
        public void UserWithoutPermissionOrSession_IsDenied_WithUserFormAndItemAlias_AndLeavesNoScope()
        {
            Scenario.SignIn("bob");
            var e = Scenario.Denied<VALRELIOPermissionException>("PMS000001", () => Scenario.Invoke(Scenario.Orders, "Delete", 1));
            Assert.Equal("当前用户【bob】没有执行【订单.删除】的功能权限", e.Message);
            Assert.Null(AuthCodeScope.Current);
            // Clearing the session stands for a caller with no signed-in user. The user part of
            // the message then comes out empty.
            DataContextManager.SessionContext = null;
            e = Scenario.Denied<VALRELIOPermissionException>("PMS000001", () => Scenario.Invoke(Scenario.Orders, "Delete", 1));
            Assert.Equal("当前用户【】没有执行【订单.删除】的功能权限", e.Message);
        }

        /// <summary>
        /// alice may delete order 1. carol's call on order 3 also succeeds, although the last test
        /// shows order 3 is outside alice's data scope.
        /// </summary>
        [Fact]
        public void PermittedUser_CallProceeds_AndAllAcceptSkipsTheDataCheck()
        {
            Scenario.SignIn("alice");
            Assert.Equal("deleted", Scenario.Invoke(Scenario.Orders, "Delete", 1));
            Scenario.SignIn("carol");
            Assert.Equal("deleted", Scenario.Invoke(Scenario.Orders, "Delete", 3));
        }

        /// <summary>
        /// A null key lets Load run unchecked. A BizCompAuthKey argument makes the call be checked
        /// against the Delete item it names, so bob is denied. Two UIObjectAuthKeys that differ
        /// only in PageAction must not be equal.
        /// </summary>
        [Fact]
        public void AuthKeyArgument_PicksTheItem_CustomCheckingSkips_PermissionDataNamesTheArgument()
        {
            Scenario.SignIn("bob");
            var key = new BizCompAuthKey { BizComponentName = "Demo.OrderForm", AuthItemName = "Delete" };
            Assert.Equal("loaded", Scenario.Invoke(Scenario.Orders, "Load", 1, null));
            var e = Scenario.Denied<VALRELIOPermissionException>("PMS000001", () => Scenario.Invoke(Scenario.Orders, "Load", 1, key));
            Assert.Contains("订单.删除", e.Message);
            Assert.Equal("custom", Scenario.Invoke(Scenario.Orders, "Custom", 3));
            Assert.NotEqual(new UIObjectAuthKey { BizComponentName = "Demo.OrderForm", PageName = "OrderPage" },
                new UIObjectAuthKey { BizComponentName = "Demo.OrderForm", PageName = "OrderPage", PageAction = "Edit" });

            Scenario.SignIn("alice");
            // A string first argument is not taken as a key. For alice, order 1 passes, while
            // order 3 fails with PMS000002, the data-permission code, rather than PMS000001.
            Assert.Equal("moved", Scenario.Invoke(Scenario.Orders, "Move", "not a key", 1));
            Scenario.Denied<VALRELIOPermissionException>("PMS000002", () => Scenario.Invoke(Scenario.Orders, "Move", "not a key", 3));
        }

        /// <summary>
        /// Before publishing, no item binds Demo.Note's Delete, so the call runs. After the form is
        /// published with an Extension binding, the same call is denied. With no labels given, the
        /// message shows the raw form and item names.
        /// </summary>
        [Fact]
        public void FormPublishedLater_IsChecked()
        {
            var notes = new OrderService("Demo.Note");
            Scenario.SignIn("bob");
            // Attributes the call to the late form. It is reset in finally because this value is
            // shared with the other tests.
            DataContextManager.RequestContext.BizComponentName = "Demo.LateForm";
            try
            {
                Assert.Equal("deleted", Scenario.Invoke(notes, "Delete", 1));
                var form = new BizFormInfo("Demo.LateForm", null);
                var item = new BizAuthItemInfo("Remove", null, AuthItemLabel.None);
                item.Bindings.Add(new AuthBindingInfo { BindingType = AuthBindingType.Extension, MetadataObjectName = "Demo.Note", ServiceOperation = "Delete" });
                form.AuthItems.Add(item);
                DynamicBizComponentManager.Publish(form);

                var e = Scenario.Denied<VALRELIOPermissionException>("PMS000001", () => Scenario.Invoke(notes, "Delete", 1));
                Assert.Equal("当前用户【bob】没有执行【Demo.LateForm.Remove】的功能权限", e.Message);
            }
            finally
            {
                DataContextManager.RequestContext.BizComponentName = null;
            }
        }

        /// <summary>
        /// Disposing an inner scope with an empty code must leave the outer scope current. Inside
        /// it, alice has Query but not Export. Query's permission data lists the operators
        /// Dept.Code and Amount, and Export has no data (null). A code without a dot throws.
        /// </summary>
        [Fact]
        public void ExplicitScope_AnswersForTheSignedInUser_OutlivesAnEmptyInnerScope_AndRejectsACodeWithoutDot()
        {
            Scenario.SignIn("alice");
            using (var scope = new AuthCodeScope("Demo.OrderForm.Query"))
            {
                using (new AuthCodeScope(""))
                {
                }
                Assert.Same(scope, AuthCodeScope.Current);
                Assert.True(PermissionUtils.PermissionAssert(Scenario.Item("Query")));
                Assert.False(PermissionUtils.PermissionAssert(Scenario.Item("Export")));
                Assert.Equal(new[] { "Dept.Code", "Amount" }, PermissionUtils.GetPermissionData(Scenario.Item("Query")).Operators);
                Assert.Null(PermissionUtils.GetPermissionData(Scenario.Item("Export")));
            }
            Assert.Throws<ArgumentOutOfRangeException>(() => new AuthCodeScope("Query"));
        }

        /// <summary>
        /// The default adapter answers per signed-in user: true for alice, false for bob. Once
        /// thread-local mode is on and GrantAllAdapter is assigned, bob passes.
        /// </summary>
        [Fact]
        public void Adapter_DefaultAnswersFromAuthOptService_AndTheThreadAdapterIsUsedInThreadLocalMode()
        {
            Scenario.SignIn("alice");
            Assert.True(AbstractAuthOptServiceAdapter.Instance.GetUserOptPermission("Demo.OrderForm.Query"));
            Assert.NotNull(AbstractAuthOptServiceAdapter.Instance.GetUserAuthorizeInfo("Demo.OrderForm.Query"));

            Scenario.SignIn("bob");
            Assert.False(AbstractAuthOptServiceAdapter.Instance.GetUserOptPermission("Demo.OrderForm.Query"));
            RuntimeResolver.ThreadLocalMode = true;
            AbstractAuthOptServiceAdapter.Instance = new GrantAllAdapter();
            try
            {
                using (new AuthCodeScope("Demo.OrderForm.Query"))
                {
                    Assert.True(PermissionUtils.PermissionAssert(Scenario.Item("Query")));
                }
            }
            finally
            {
                // Clears both settings so later tests do not run with the grant-all adapter.
                AbstractAuthOptServiceAdapter.Instance = null;
                RuntimeResolver.ThreadLocalMode = false;
            }
        }
    }
}
