/*
 * Checks write permission through the interceptor. Each test signs in a user, invokes a Delete or
 * Save operation of the order service, and expects either its fixed return word or a denial with
 * an error code. Keys, KeyCriteria and deleted entities are judged by the stored row in the orders
 * table, while new and modified entities are judged by their own values. The last tests cover an
 * unsupported value, the safe permission scope that suspends checks, and direct checks inside and
 * outside an auth code scope.
 */
using VALRELIO.Auth.Service;
using VALRELIO.Runtime.Biz.Query;
using VALRELIO.Runtime.DataObject.Entity;
using Xunit;
using static VALRELIO.Auth.Permission.Tests.Scenario;

namespace VALRELIO.Auth.Permission.Tests
{
    public class WritePermissionTests
    {
        [Fact]
        public void Key_RowWithinTheConditionProceeds_RowOutsideOrMissingIsDenied()
        {
            SignIn("alice");
            // Order 1 is stored with dept D1, so alice's condition holds. Order 3 (D2, 3000) fails
            // both terms, and key 99, which has no stored row, is denied as well.
            Assert.Equal("deleted", Invoke(Orders, "Delete", 1));
            var e = Denied<VALRELIOPermissionException>("PMS000002", () => Invoke(Orders, "Delete", 3));
            Assert.Equal("当前用户【alice】没有操作该数据的权限", e.Message);
            Denied<VALRELIOPermissionException>("PMS000002", () => Invoke(Orders, "Delete", 99));
        }

        [Fact]
        public void KeyCriteriaAndDeletedEntity_AreCheckedByTheStoredRow()
        {
            SignIn("alice");
            // A KeyCriteria is resolved to its stored row just like a bare key.
            Assert.Equal("deleted", Invoke(Orders, "DeleteByKey", KeyCriteria.FromValue(1)));
            Denied<VALRELIOPermissionException>("PMS000002", () => Invoke(Orders, "DeleteByKey", KeyCriteria.FromValue(3)));
            // The entity says D1 and 10, which alone would pass, but a deleted entity is judged by
            // stored row 3, which fails.
            Denied<VALRELIOPermissionException>("PMS000002", () => Invoke(Orders, "Save", Order(3, "D1", 10m, EntityState.Deleted)));
        }

        [Fact]
        public void NewOrChangedEntity_IsCheckedByTheScriptCondition()
        {
            SignIn("alice");
            // A new entity is judged by its own values even when its id matches a stored row. D1
            // passes, and order 1 as D2 with 9000 fails, although stored row 1 would pass.
            Assert.Equal("saved", Invoke(Orders, "Save", Order(4, "D1", 3000m, EntityState.CreateNew)));
            Denied<VALRELIOPermissionException>("PMS000002", () => Invoke(Orders, "Save", Order(1, "D2", 9000m, EntityState.CreateNew)));
            // Modified entities also use their own values. Row 3 moved to D1 passes, and 1000
            // passes because InferiorThan includes the bound, while D2 with 3000 fails.
            Assert.Equal("saved", Invoke(Orders, "Save", Order(3, "D1", 3000m)));
            Assert.Equal("saved", Invoke(Orders, "Save", Order(2, "D2", 1000m)));
            Denied<VALRELIOPermissionException>("PMS000002", () => Invoke(Orders, "Save", Order(3, "D2", 3000m)));
        }

        [Fact]
        public void CheckPermission_ComparesByEachRelation_ALinkedEntityByItsKey_AndAMissingLinkAsNoValue()
        {
            // All seven terms must hold: the amount is above 100, below 5000, at least 101 and at
            // most 4999. Dept, an entity, is compared by its Code key against both lists, and Id
            // must differ from 7.
            Grant("ops", "Save", Where(AuthConditionRelation.AND, C("Amount", AuthConditionRelation.Greater, "100"))
                .Add(AuthConditionRelation.AND, C("Amount", AuthConditionRelation.Inferior, "5000"))
                .Add(AuthConditionRelation.AND, C("Amount", AuthConditionRelation.GreaterThan, "101"))
                .Add(AuthConditionRelation.AND, C("Amount", AuthConditionRelation.InferiorThan, "4999"))
                .Add(AuthConditionRelation.AND, C("Dept", AuthConditionRelation.In, "D1,D2"))
                .Add(AuthConditionRelation.AND, C("Dept.Code", AuthConditionRelation.NotIn, "D3"))
                .Add(AuthConditionRelation.AND, C("Id", AuthConditionRelation.Divergent, "7")));
            SignIn("ops");
            // 101 in D2 meets every term, and each denial below breaks one: 100.5 is under 101,
            // 4999.5 is over 4999, D3 fails both list terms, and id 7 fails Divergent.
            Assert.Equal("saved", Invoke(Orders, "Save", Order(3, "D2", 101m)));
            Denied<VALRELIOPermissionException>("PMS000002", () => Invoke(Orders, "Save", Order(3, "D2", 100.5m)));
            Denied<VALRELIOPermissionException>("PMS000002", () => Invoke(Orders, "Save", Order(3, "D2", 4999.5m)));
            Denied<VALRELIOPermissionException>("PMS000002", () => Invoke(Orders, "Save", Order(3, "D3", 3000m)));
            Denied<VALRELIOPermissionException>("PMS000002", () => Invoke(Orders, "Save", Order(7, "D1", 3000m)));

            // Order leaves Origin unset, so Origin.Amount has no value and the Greater comparison
            // fails.
            Grant("copier", "Save", Where(AuthConditionRelation.AND, C("Origin.Amount", AuthConditionRelation.Greater, "1000")));
            SignIn("copier");
            Denied<VALRELIOPermissionException>("PMS000002", () => Invoke(Orders, "Save", Order(4, "D1", 3000m)));
        }

        [Fact]
        public void ValueThatIsNoKeyCriteriaOrEntity_RaisesPMSE000001()
        {
            // Unlike the int keys above, a double is not accepted as a key or an entity, so the
            // check fails with PMSE000001 and a message quoting the value.
            var e = Denied<VALRELIOPermissionErrorsException>("PMSE000001", () => PermissionUtils.CheckDataOperationPermission("Demo.Order", 1.5, true));
            Assert.Equal("不支持校验比较的值：1.5", e.Message);
        }

        [Fact]
        public void SafeScope_PassesTheChecksUntilItEnds()
        {
            SignIn("alice");
            // While the scope is open, checks for Demo.Order are skipped: the delete of row 3
            // proceeds, and Query gets no condition.
            using (new SafePermissionScope(PermissionUtils.GetPermissionChecker("Demo.Order")))
            {
                Assert.Equal("deleted", Invoke(Orders, "Delete", 3));
                Assert.Null(((Criteria)Invoke(Orders, "Query", new Criteria())).Condition);
            }
            // After disposal the checks apply again, and leaving when no scope is open raises
            // PMS000004.
            Denied<VALRELIOPermissionException>("PMS000002", () => Invoke(Orders, "Delete", 3));
            Assert.NotNull(((Criteria)Invoke(Orders, "Query", new Criteria())).Condition);
            Denied<VALRELIOPermissionException>("PMS000004", () => PermissionUtils.GetPermissionChecker("Demo.Order").LeaveSafePermissionScope());
        }

        [Fact]
        public void ExplicitScope_AnswersForTheScopeEntity_AndTrueOutsideAnyScope()
        {
            SignIn("alice");
            using (new AuthCodeScope("Demo.OrderForm.Delete"))
            {
                // The scope's Delete auth code supplies the entity and condition. With false as
                // the second argument, the result comes back as a bool rather than an exception:
                // key 1 passes and key 3 fails.
                Assert.True(PermissionUtils.CheckDataOperationPermission(1, false));
                Assert.False(PermissionUtils.CheckDataOperationPermission(3, false));
            }
            // Outside any auth code scope, the same check answers true even for key 3.
            Assert.True(PermissionUtils.CheckDataOperationPermission(3, false));
        }
    }
}
