/*
 * Stands in for the platform under test. A static constructor registers dept and order metadata,
 * two query entities, and the order form with its auth items. It also creates SQLite tables
 * holding three orders, grants rights to alice and carol, and loads the permission interceptor
 * factory by name. Tests then call Grant and SignIn to set who is acting under which conditions,
 * and Invoke to run an OrderService operation through the interceptor the way the platform would.
 * Since the signed-in user and the grants are shared static state, the assembly attribute turns
 * off parallel test runs.
 */
using System;
using AopAlliance.Intercept;
using VALRELIO.Auth.Permission;
using VALRELIO.Auth.Permission.Caching;
using VALRELIO.Auth.Service;
using VALRELIO.Runtime.Biz.Query;
using VALRELIO.Runtime.Biz.Service;
using VALRELIO.Runtime.Common.Context;
using VALRELIO.Runtime.DataObject.Entity;
using VALRELIO.Runtime.EntityService.Entity;
using VALRELIO.Runtime.Metadata.Engine;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Metadata.Model.BizComponent;
using VALRELIO.Runtime.Metadata.Model.BizForm;
using VALRELIO.Runtime.Metadata.Model.BizService;
using VALRELIO.Runtime.Metadata.Model.Entity;
using VALRELIO.Runtime.Metadata.Model.OperationModel;
using VALRELIO.Runtime.Metadata.Model.Query;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VALRELIO.Auth.Permission.Tests
{
    /// <summary>
    /// Supplies the type name for the Status property's enum values.
    /// </summary>
    public enum OrderStatus
    {
        Open,
        Closed
    }

    /// <summary>
    /// Each operation only returns a fixed word, so a test can tell from the return value that the
    /// interceptor let the call through. The metadata name decides which entity's permission is
    /// applied, as the read tests show with query entity names.
    /// </summary>
    public class OrderService : IService
    {
        private readonly string _metadataName;

        public OrderService(string metadataName)
        {
            _metadataName = metadataName;
        }

        public string GetMetadataName()
        {
            return _metadataName;
        }

        /// <summary>
        /// Returns the criteria it was given so the caller sees the condition and join the
        /// interceptor appended.
        /// </summary>
        public Criteria Query(Criteria criteria)
        {
            return criteria;
        }

        /// <summary>
        /// Bound to the Save item: the entity argument is checked, and a denial throws instead of
        /// returning "saved".
        /// </summary>
        public string Save(VALRELIOEntity order)
        {
            return "saved";
        }

        public string Delete(int id)
        {
            return "deleted";
        }

        public string DeleteByKey(KeyCriteria key)
        {
            return "deleted";
        }

        [CustomChecking]
        public string Custom(int id)
        {
            return "custom";
        }

        [PermissionData(1)]
        public string Move(string note, int id)
        {
            return "moved";
        }

        public string Load(int id, AuthKey key)
        {
            return "loaded";
        }
    }

    /// <summary>
    /// 扮演平台：订单、部门与订单表单的元数据，SQLite 中的数据，以及用户的授权
    /// </summary>
    internal static class Scenario
    {
        /// <summary>
        /// Service for the Demo.Order entity, used by the write tests and the safe scope test.
        /// </summary>
        public static readonly OrderService Orders = new OrderService("Demo.Order");
        /// <summary>
        /// Form whose full name prefixes every auth code built by Grant.
        /// </summary>
        public static readonly BizFormInfo Form = new BizFormInfo("Demo.OrderForm", "订单");
        /// <summary>
        /// Interceptor factory created once in the static constructor and used by every Invoke.
        /// </summary>
        private static readonly IAdviceFactory _factory;

        static Scenario()
        {
            IMetadataEngine engine = MetadataEngineFactory.Engine;
            // Dept is keyed by Code, so a Dept link value compares by its code, as in Dept = 'D1'.
            var dept = new PersistentEntityInfo("Demo.Dept", "dept", "Code");
            dept.Properties.Add(new PersistentPropertyInfo("Code", "code", BasicDataType.StringType));
            dept.Properties.Add(new PersistentPropertyInfo("Name", "name", BasicDataType.StringType));
            var order = new PersistentEntityInfo("Demo.Order", "orders", "Id");
            order.Properties.Add(new PersistentPropertyInfo("Id", "id", BasicDataType.IntType));
            // Dept link stored in column dept_code; query entities reach dept through it, as in
            // "o".dept_code = alias.code.
            order.Properties.Add(new LinkPropertyInfo("Dept", "dept_code", "Demo.Dept"));
            order.Properties.Add(new PersistentPropertyInfo("Amount", "amount", BasicDataType.DecimalType));
            order.Properties.Add(new PersistentPropertyInfo("Status", "status", BasicDataType.EnumType, typeof(OrderStatus).FullName));
            order.Properties.Add(new PersistentPropertyInfo("Created", "created", BasicDataType.DateTimeType));
            order.Properties.Add(new PersistentPropertyInfo("Token", "token", BasicDataType.GUIDType));
            order.Properties.Add(new PersistentPropertyInfo("Active", "active", BasicDataType.BooleanType));
            // Self link to another order, read by the Origin.Amount condition in the write tests.
            order.Properties.Add(new LinkPropertyInfo("Origin", "origin_id", "Demo.Order"));
            // Records the owning form under BizComp in the order entity's extension data.
            order.ExtData["BizComp"] = Form.FullName;
            engine.Register(dept);
            engine.Register(order);
            engine.Register(new PersistentEntityInfo("Demo.Note", "note", "Id"));
            // Query entity over orders with alias o and no joins, so any Dept path needs a
            // generated join.
            engine.Register(new QueryEntityInfo("Demo.OrderQuery", order, "o"));
            var joinQuery = new QueryEntityInfo("Demo.OrderJoinQuery", order, "o");
            // Same entity with Dept already joined as d, so a condition can reuse that alias.
            joinQuery.Joins.Add(new JoinInfo("Dept", "d", dept));
            engine.Register(joinQuery);

            // Each item binds the listed order operations. Delete covers four operations, so all
            // of them are checked against the Delete grant, while Export binds none.
            AddItem("Query", null, AuthItemLabel.Query, "Query");
            AddItem("Save", "保存", AuthItemLabel.Edit, "Save");
            AddItem("Delete", "删除", AuthItemLabel.Edit, "Delete", "DeleteByKey", "Custom", "Move");
            AddItem("Export", null, AuthItemLabel.None);
            engine.Register(Form);

            // Routes Demo.Order to the orders data source, whose SQLite session the next statement
            // fills.
            ServiceFactory.SetServiceDataSourceName("Demo.Order", "orders");
            // Stored rows drive the key and delete checks. Under alice's condition Dept.Code = D1
            // OR Amount <= 1000, row 1 passes by its dept, row 2 by its 800 amount, and row 3 (D2,
            // 3000) fails both terms.
            EntitySessionFactory.GetSessionFactory("orders", true).GetSession().ExecuteNonQuery(
                "CREATE TABLE dept (code TEXT PRIMARY KEY); INSERT INTO dept VALUES ('D1'), ('D2');"
                + "CREATE TABLE orders (id INTEGER PRIMARY KEY, dept_code TEXT, amount NUMERIC);"
                + "INSERT INTO orders VALUES (1, 'D1', 5000), (2, 'D2', 800), (3, 'D2', 3000);");

            // alice gets the same condition on Query, Save and Delete.
            foreach (var item in new[] { "Query", "Save", "Delete" })
            {
                Grant("alice", item, Where(AuthConditionRelation.AND, C("Dept.Code", AuthConditionRelation.Equal, "D1"))
                    .Add(AuthConditionRelation.OR, C("Amount", AuthConditionRelation.InferiorThan, "1000")));
            }
            // carol's Delete condition, Amount <= 0, holds for no stored row; AllAccept is then
            // set on the info Grant returns.
            Grant("carol", "Delete", Where(AuthConditionRelation.AND, C("Amount", AuthConditionRelation.InferiorThan, "0"))).AllAccept = true;

            // Loaded by assembly-qualified name, so the tests need no compile-time reference to
            // the interceptor type.
            _factory = (IAdviceFactory)Activator.CreateInstance(Type.GetType("VALRELIO.Auth.Permission.Interceptors.PermissionInterceptorFactory, VALRELIO.Auth.Permission"));
        }

        /// <summary>
        /// Adds a form auth item with an extension binding to each given operation of Demo.Order.
        /// </summary>
        private static void AddItem(string name, string alias, AuthItemLabel label, params string[] operations)
        {
            var item = new BizAuthItemInfo(name, alias, label);
            foreach (var operation in operations)
            {
                item.Bindings.Add(new AuthBindingInfo { BindingType = AuthBindingType.Extension, MetadataObjectName = "Demo.Order", ServiceOperation = operation });
            }
            Form.AuthItems.Add(item);
        }

        /// <summary>
        /// Linear search of the form's auth items by name; returns null when none matches.
        /// </summary>
        public static IBizAuthItemInfo Item(string name)
        {
            foreach (var item in Form.AuthItems)
            {
                if (item.Name == name)
                {
                    return item;
                }
            }
            return null;
        }

        public static AuthorizeCondition C(string path, AuthConditionRelation op, string value)
        {
            return new AuthorizeCondition(path, op, value);
        }

        /// <summary>
        /// Starts a group with its first term; Add returns the group, so further terms chain, each
        /// with its own relation.
        /// </summary>
        public static AuthorizeConditionGroup Where(AuthConditionRelation relation, AuthRelation first)
        {
            return new AuthorizeConditionGroup().Add(relation, first);
        }

        /// <summary>
        /// 授予用户（用户名即用户ID）在订单表单的授权项上的权限
        /// </summary>
        public static AuthorizeInfo Grant(string user, string item, AuthorizeConditionGroup conditions, AuthorizeDataState state = AuthorizeDataState.ConditionRelativePermission)
        {
            // Grants permission on the order type with the given data state. The state defaults to
            // relative, so the conditions apply, and the auth code is the form name plus the item,
            // such as Demo.OrderForm.Query.
            var info = new AuthorizeInfo { Permission = true, DataState = state, TypeName = "Demo.Order", Conditions = conditions };
            AuthOptService.Grant(user, Form.FullName + "." + item, info);
            return info;
        }

        public static void SignIn(string user)
        {
            // Replaces the session context, so later calls act as this user until the next SignIn;
            // the user name doubles as the ID.
            DataContextManager.SessionContext = new SessionContext { UserID = user, UserName = user };
        }

        /// <summary>
        /// Builds an order whose Dept is a nested entity holding only its Code, in Modified state
        /// unless told otherwise. Only Id, Dept and Amount are set, so other paths such as Origin
        /// have no value.
        /// </summary>
        public static VALRELIOEntity Order(int id, string deptCode, decimal amount, EntityState state = EntityState.Modified)
        {
            var dept = new VALRELIOEntity("Demo.Dept", EntityState.Modified);
            dept["Code"] = deptCode;
            var order = new VALRELIOEntity("Demo.Order", state);
            order["Id"] = id;
            order["Dept"] = dept;
            order["Amount"] = amount;
            return order;
        }

        /// <summary>
        /// 像平台一样经拦截器调用服务的操作
        /// </summary>
        public static object Invoke(IService service, string operation, params object[] arguments)
        {
            // A fresh interceptor is made for the given service on each call.
            var interceptor = (IMethodInterceptor)_factory.CreateAdvice(service);
            // The method is found by name alone, which works because no OrderService operation is
            // overloaded; the arguments are passed to it in order.
            return interceptor.Invoke(new ServiceMethodInvocation(service, service.GetType().GetMethod(operation), arguments));
        }

        public static T Denied<T>(string code, Action call) where T : VALRELIO.Runtime.Common.VALRELIOException
        {
            // Asserts the exact exception type and its error code, then returns the exception so
            // the caller can check the message.
            var e = Assert.Throws<T>(call);
            Assert.Equal(code, e.ErrorCode);
            return e;
        }
    }
}
