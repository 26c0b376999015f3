/*
 * Sets up a small permission demo. It registers department and order entities, a query over
 * orders, and a form whose Query, Save and Delete auth items bind to the matching order
 * operations, then grants user "1" a conditional right on each. After creating and filling two
 * tables, it loads an interceptor factory by type name. For users "1" and "2" in turn, it runs
 * five service calls through a fresh interceptor and prints each result or error code.
 * OrderService only echoes its input, so the output shows what reached it.
 */
using System;
using AopAlliance.Intercept;
using VALRELIO.Auth.Service;
using VALRELIO.Runtime.Biz.Query;
using VALRELIO.Runtime.Biz.Service;
using VALRELIO.Runtime.Common;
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

namespace PermissionExample
{
    /// <summary>
    /// 示例的业务服务：订单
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

        public object Query(Criteria criteria)
        {
            // A null join snippet becomes an empty string before Trim; the condition is printed as
            // is, so the output shows what the criteria held when the call reached the service.
            return "Condition: " + criteria.Condition + " | JoinSneppet: " + (criteria.JoinSneppet ?? "").Trim();
        }

        public object Save(VALRELIOEntity order)
        {
            return "saved order " + order["Id"];
        }

        public object Delete(int id)
        {
            return "deleted order " + id;
        }
    }

    /// <summary>
    /// 扮演平台：登记元数据、建表与数据、授权用户，再经拦截器调用服务
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            IMetadataEngine engine = MetadataEngineFactory.Engine;
            var dept = new PersistentEntityInfo("Demo.Dept", "dept", "Code");
            dept.Properties.Add(new PersistentPropertyInfo("Code", "code", BasicDataType.StringType));
            var order = new PersistentEntityInfo("Demo.Order", "orders", "Id");
            order.Properties.Add(new PersistentPropertyInfo("Id", "id", BasicDataType.IntType));
            order.Properties.Add(new LinkPropertyInfo("Dept", "dept_code", "Demo.Dept"));
            order.Properties.Add(new PersistentPropertyInfo("Amount", "amount", BasicDataType.DecimalType));
            // This value equals the form name registered below and the prefix of each granted key.
            order.ExtData["BizComp"] = "Demo.OrderForm";
            engine.Register(dept);
            engine.Register(order);
            engine.Register(new QueryEntityInfo("Demo.OrderQuery", order, "o"));

            var form = new BizFormInfo("Demo.OrderForm", "订单");
            foreach (var operation in new[] { "Query", "Save", "Delete" })
            {
                // Query gets the Query label, while Save and Delete both get the Edit label.
                var item = new BizAuthItemInfo(operation, null, operation == "Query" ? AuthItemLabel.Query : AuthItemLabel.Edit);
                item.Bindings.Add(new AuthBindingInfo { BindingType = AuthBindingType.Extension, MetadataObjectName = "Demo.Order", ServiceOperation = operation });
                form.AuthItems.Add(item);
                // Only user "1" receives grants here; user "2" gets none in this program. The
                // group joins Dept.Code equal to "D1" with an Amount condition by OR.
                AuthOptService.Grant("1", "Demo.OrderForm." + operation, new AuthorizeInfo
                {
                    Permission = true,
                    DataState = AuthorizeDataState.ConditionRelativePermission,
                    TypeName = "Demo.Order",
                    Conditions = new AuthorizeConditionGroup()
                        .Add(AuthConditionRelation.AND, new AuthorizeCondition("Dept.Code", AuthConditionRelation.Equal, "D1"))
                        .Add(AuthConditionRelation.OR, new AuthorizeCondition("Amount", AuthConditionRelation.InferiorThan, "1000"))
                });
            }
            engine.Register(form);

            EntitySession session = EntitySessionFactory.GetSessionFactory("default", true).GetSession();
            // Checked against that condition, order 1 is in D1, while orders 2 and 3 are both in
            // D2 and differ only in amount, 800 versus 3000.
            session.ExecuteNonQuery("CREATE TABLE dept (code TEXT PRIMARY KEY); INSERT INTO dept VALUES ('D1'), ('D2');"
                + "CREATE TABLE orders (id INTEGER PRIMARY KEY, dept_code TEXT, amount NUMERIC);"
                + "INSERT INTO orders VALUES (1, 'D1', 5000), (2, 'D2', 800), (3, 'D2', 3000);");

            // Type.GetType returns null if the type or assembly cannot be found, and
            // CreateInstance then throws, so the permission assembly must be loadable at run time.
            var factory = (IAdviceFactory)Activator.CreateInstance(Type.GetType("VALRELIO.Auth.Permission.Interceptors.PermissionInterceptorFactory, VALRELIO.Auth.Permission"));
            var orders = new OrderService("Demo.Order");
            var orderQuery = new OrderService("Demo.OrderQuery");

            foreach (var user in new[] { new SessionContext { UserID = "1", UserName = "alice" }, new SessionContext { UserID = "2", UserName = "bob" } })
            {
                // The current user is switched here, before the five calls below run.
                DataContextManager.SessionContext = user;
                Console.WriteLine("== " + user.UserName);
                Call(factory, orderQuery, "Query", new Criteria(), "Query over Demo.OrderQuery");
                // The two saves of order 3 differ only in department, D1 versus D2, with amount
                // 3000 in both.
                Call(factory, orders, "Save", Order(3, "D1", 3000m), "Save order 3 (D1, 3000)");
                Call(factory, orders, "Save", Order(3, "D2", 3000m), "Save order 3 (D2, 3000)");
                Call(factory, orders, "Delete", 1, "Delete order 1 (D1, 5000)");
                Call(factory, orders, "Delete", 3, "Delete order 3 (D2, 3000)");
            }
        }

        private static VALRELIOEntity Order(int id, string deptCode, decimal amount)
        {
            // The Dept link holds a nested Demo.Dept entity with Code set, matching the
            // "Dept.Code" path used in the granted condition.
            var dept = new VALRELIOEntity("Demo.Dept", EntityState.Modified);
            dept["Code"] = deptCode;
            var order = new VALRELIOEntity("Demo.Order", EntityState.Modified);
            order["Id"] = id;
            order["Dept"] = dept;
            order["Amount"] = amount;
            return order;
        }

        private static void Call(IAdviceFactory factory, OrderService service, string operation, object argument, string label)
        {
            // A new interceptor is created for every call, from the service instance being
            // invoked.
            var interceptor = (IMethodInterceptor)factory.CreateAdvice(service);
            try
            {
                // GetMethod looks the operation up by name; each OrderService operation has a
                // single overload, so the lookup is not ambiguous.
                object result = interceptor.Invoke(new ServiceMethodInvocation(service, typeof(OrderService).GetMethod(operation), argument));
                Console.WriteLine(label + ": " + result);
            }
            catch (VALRELIOException e)
            {
                // Only VALRELIOException is caught and printed; any other exception propagates out
                // of Main and ends the program.
                Console.WriteLine(label + ": " + e.ErrorCode + " " + e.Message);
            }
        }
    }
}
