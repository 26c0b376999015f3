/*
 * Checks how read permission reaches a query. Each test grants rights to a user or signs one in
 * through Scenario. It then runs the order service's Query operation through the permission
 * interceptor, or calls PermissionUtils directly, and compares the text of the resulting
 * condition, join fragment or filter. Persistent entities get conditions on property paths. Query
 * entities get column conditions on their aliases, plus any join needed to reach a linked table.
 * Because the signed-in user is set through a static property, each test signs in before it
 * queries.
 */
using System;
using System.Text.RegularExpressions;
using VALRELIO.Auth.Service;
using VALRELIO.Runtime.Biz.Query;
using Xunit;
using static VALRELIO.Auth.Permission.Tests.Scenario;

namespace VALRELIO.Auth.Permission.Tests
{
    public class ReadPermissionTests
    {
        /// <summary>
        /// Sends a fresh Criteria through the interceptor to OrderService.Query, which returns its
        /// argument unchanged, so the result shows exactly what the read check appended for the
        /// given entity name.
        /// </summary>
        private static Criteria Query(string metadataName)
        {
            return (Criteria)Invoke(new OrderService(metadataName), "Query", new Criteria());
        }

        [Fact]
        public void PersistentEntity_CriteriaGetsTheConditionsJoinedAndGrouped()
        {
            Grant("nested", "Query", Where(AuthConditionRelation.AND, C("Amount", AuthConditionRelation.GreaterThan, "100"))
                .Add(AuthConditionRelation.AND, Where(AuthConditionRelation.AND, C("Dept", AuthConditionRelation.Equal, "D1"))
                    .Add(AuthConditionRelation.OR, C("Dept.Code", AuthConditionRelation.Divergent, "D2"))));
            SignIn("nested");
            Criteria criteria = Query("Demo.Order");
            // The expected text shows GreaterThan rendered as >= and Divergent as <>. The inner OR
            // group stays in parentheses so it still binds as one term under the outer AND.
            Assert.Equal("Amount >= 100 AND (Dept = 'D1' OR Dept.Code <> 'D2')", criteria.Condition.ToString());
            // A persistent entity is filtered by property paths alone, so no join fragment is
            // produced.
            Assert.Null(criteria.JoinSneppet);
        }

        [Fact]
        public void QueryEntity_UncoveredLinkPathGetsAPermissionJoin_CoveredPathUsesTheJoinAlias()
        {
            SignIn("alice");
            Criteria criteria = Query("Demo.OrderQuery");
            // Demo.OrderQuery declares no joins, so reaching Dept.Code needs an inner join to the
            // dept table. The alias is generated, so the pattern captures it as pmi followed by an
            // optionally negative number and requires the on clause to reuse it.
            Match join = Regex.Match(criteria.JoinSneppet, "^inner join dept as \"(pmi-?\\d+)\" on \"o\".dept_code = \"\\1\".code\\s*$");
            Assert.True(join.Success, criteria.JoinSneppet);
            // alice's condition points Dept.Code at the captured alias. Amount needs no join and
            // uses the query's own alias o, with InferiorThan rendered as <=.
            Assert.Equal("\"" + join.Groups[1].Value + "\".code = 'D1' OR o.amount <= 1000", criteria.Condition.ToString());

            criteria = Query("Demo.OrderJoinQuery");
            // Demo.OrderJoinQuery already joins Dept as d, so the covered path uses that alias and
            // the join fragment is empty rather than null.
            Assert.Equal("\"d\".code = 'D1' OR o.amount <= 1000", criteria.Condition.ToString());
            Assert.Equal("", criteria.JoinSneppet);

            // Two conditions on different columns reached through the same Dept link.
            Grant("names", "Query", Where(AuthConditionRelation.AND, C("Dept.Code", AuthConditionRelation.Equal, "D1"))
                .Add(AuthConditionRelation.OR, C("Dept.Name", AuthConditionRelation.Equal, "Sales")));
            SignIn("names");
            criteria = Query("Demo.OrderQuery");
            // Both paths must share a single join, and the test expects its text, alias included,
            // to match the one produced for alice on the same path.
            Assert.Equal(join.Value, criteria.JoinSneppet);
            Assert.Equal("\"" + join.Groups[1].Value + "\".code = 'D1' OR \"" + join.Groups[1].Value + "\".name = 'Sales'", criteria.Condition.ToString());
        }

        [Fact]
        public void QueryEntity_SecondCallInTheSameScopeReadsWhatTheFirstStored()
        {
            SignIn("alice");
            // The scope fixes the auth code, so both appends look up the same authorization. The
            // test expects the second to repeat the first's condition and join text, generated
            // alias included.
            using (new AuthCodeScope("Demo.OrderForm.Query"))
            {
                var first = new Criteria();
                var second = new Criteria();
                PermissionUtils.AppendPermissionConditionForRead("Demo.OrderQuery", first);
                PermissionUtils.AppendPermissionConditionForRead("Demo.OrderQuery", second);
                Assert.Equal(first.Condition.ToString(), second.Condition.ToString());
                Assert.Equal(first.JoinSneppet, second.JoinSneppet);
            }
        }

        [Fact]
        public void DataStates_ImpossibleGivesAlwaysFalse_UnlimitedGivesNone()
        {
            // ConditionImpossible ignores the null conditions and must yield a condition that
            // matches no row.
            Grant("impossible", "Query", null, AuthorizeDataState.ConditionImpossible);
            SignIn("impossible");
            Assert.Equal("1 = 0", Query("Demo.Order").Condition.ToString());

            // ConditionUnlimited leaves the criteria with no condition at all.
            Grant("unlimited", "Query", null, AuthorizeDataState.ConditionUnlimited);
            SignIn("unlimited");
            Assert.Null(Query("Demo.Order").Condition);
        }

        [Fact]
        public void GetPermissionFilterForRead_ConvertsEachValueToItsColumnType()
        {
            // Marked as a variable condition, this value is evaluated as an expression rather than
            // read as a literal. The expected text shows its result, 'D1', quoted like any Dept
            // key.
            var variable = C("Dept", AuthConditionRelation.Equal, "'D' + 1");
            variable.IsVariableCondition = true;
            Grant("types", "Query", Where(AuthConditionRelation.AND, C("Id", AuthConditionRelation.Equal, "7"))
                .Add(AuthConditionRelation.AND, C("Amount", AuthConditionRelation.Greater, "10.5"))
                .Add(AuthConditionRelation.AND, C("Created", AuthConditionRelation.Inferior, "\"2026-01-02\""))
                .Add(AuthConditionRelation.AND, C("Token", AuthConditionRelation.Equal, "8f1c2a4e-0000-4000-8000-000000000001"))
                .Add(AuthConditionRelation.AND, C("Active", AuthConditionRelation.Equal, "true"))
                .Add(AuthConditionRelation.AND, C("Status", AuthConditionRelation.Equal, "Closed"))
                .Add(AuthConditionRelation.AND, C("Dept", AuthConditionRelation.In, "D1,D2"))
                .Add(AuthConditionRelation.AND, C("Id", AuthConditionRelation.NotIn, "3,4"))
                .Add(AuthConditionRelation.AND, C("Amount", AuthConditionRelation.InferiorThan, "expr:500 * 2"))
                .Add(AuthConditionRelation.OR, variable));

            // Takes a user and an auth code directly, with no signed-in user or interceptor, and
            // returns the filter built from that grant.
            Filter filter = PermissionUtils.GetPermissionFilterForRead("types", "Demo.OrderForm.Query");

            // Each value is converted to its property's type: ints and decimals bare, the quoted
            // date widened to a full timestamp, and the GUID and string keys quoted. The boolean
            // and enum name stay bare, In and NotIn lists are split on commas, and the expr:
            // prefix is evaluated, so 500 * 2 becomes 1000. The final OR turns the nine ANDed
            // terms into one parenthesized group; Greater and Inferior render as > and <.
            Assert.Equal("(Id = 7 AND Amount > 10.5 AND Created < '2026-01-02 00:00:00' AND Token = '8f1c2a4e-0000-4000-8000-000000000001'"
                + " AND Active = true AND Status = Closed AND Dept IN ('D1', 'D2') AND Id NOT IN (3, 4) AND Amount <= 1000) OR Dept = 'D1'", filter.ToString());
        }

        [Fact]
        public void FilterForRead_ValueThatDoesNotConvert_RaisesPMS000003_AndNoAuthorizationPMS000002()
        {
            // Amount is a decimal, so a non-numeric value cannot be converted and the filter build
            // fails with PMS000003. The message carries the raw value and the target type name.
            Grant("badvalue", "Query", Where(AuthConditionRelation.AND, C("Amount", AuthConditionRelation.Equal, "much")));
            var e = Denied<VALRELIOPermissionException>("PMS000003", () => PermissionUtils.GetPermissionFilterForRead("badvalue", "Demo.OrderForm.Query"));
            Assert.Equal("权限过滤条件的值【much】无法转换为类型【System.Decimal】", e.Message);
            // bob holds no grant anywhere in Scenario, so the same call fails with PMS000002
            // instead.
            Denied<VALRELIOPermissionException>("PMS000002", () => PermissionUtils.GetPermissionFilterForRead("bob", "Demo.OrderForm.Query"));
        }

        [Fact]
        public void ExplicitScope_AppendsForTheScopeEntity_AndRejectsNull()
        {
            SignIn("alice");
            using (new AuthCodeScope("Demo.OrderForm.Query"))
            {
                var criteria = new Criteria();
                // Without an entity name, the append uses the entity bound to the scope's auth
                // item, Demo.Order, so paths stay unaliased and no join is needed.
                PermissionUtils.AppendPermissionConditionForRead(criteria);
                Assert.Equal("Dept.Code = 'D1' OR Amount <= 1000", criteria.Condition.ToString());
                // A non-Criteria argument such as 1 is expected to return without throwing, while
                // null is rejected with PMSE000002.
                PermissionUtils.AppendPermissionConditionForRead(1);
                Denied<VALRELIOPermissionErrorsException>("PMSE000002", () => PermissionUtils.AppendPermissionConditionForRead(null));
            }
        }
    }
}
