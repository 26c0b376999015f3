/*
 * Guards calls on service objects with permission checks. For a method declared on an IService
 * type, it resolves the bound auth item and opens an AuthCodeScope around the call. Unless the
 * scope's _isAll is set, it then either appends read conditions to a query argument or demands
 * write permission on an entity argument before letting the call proceed. Methods not declared on
 * a service go straight to Proceed. The scope is disposed only after the target method returns or
 * throws, so it covers the whole call.
 */
using System;
using System.Linq;
using AopAlliance.Intercept;
using VALRELIO.Runtime.Metadata.Model.BizComponent;
using VALRELIO.Runtime.Metadata.Model.BizForm;
using VALRELIO.Runtime.Metadata.Model.Query;
using VALRELIO.Runtime.Biz.Service;
using VALRELIO.Runtime.Metadata.Engine;
using VALRELIO.Runtime.Metadata.Engine.DynamicBizComponent;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Metadata.Model.Entity;
using VALRELIO.Runtime.DataObject.Entity;
using VALRELIO.Auth.Permission.Caching;
using VALRELIO.Auth.Permission.Impl;
using System.Reflection;
using VALRELIO.Runtime.Common.Logging;

namespace VALRELIO.Auth.Permission.Interceptors
{
    /// <summary>
    /// 检查是否具有操作某个实体的权限
    /// </summary>
    /// <remarks>
    /// <para>
    /// 该拦截器将用于拦截所有业务实体的操作。
    /// </para>
    /// </remarks>
    public class PermissionInterceptor : IMethodInterceptor
    {
        /// <summary>
        /// 记录日志
        /// </summary>
        private static readonly IGTPLog logger = VALRELIOLogManager.GetLogger<PermissionInterceptor>();

        /// <summary>
        /// Runs once before first use: it initializes AuthCodeScope and subscribes to component
        /// publishing, so auth items of business components published at run time are processed
        /// too.
        /// </summary>
        static PermissionInterceptor()
        {
            AuthCodeScope.Initialize();
            DynamicBizComponentManager.PublishEvent += new PublishDelegate(DynamicBizComponentManager_PublishEvent); 
        }

        static void DynamicBizComponentManager_PublishEvent(IBizComponentInfo bizComp)
        {
            // A published component that is not an IBizFormInfo reaches ProcessAuthItem as null.
            AuthCodeScope.ProcessAuthItem(bizComp as IBizFormInfo);
        }

        /// <summary>
        /// 目标对象
        /// </summary>
        private object _target;

        /// <summary>
        /// 初始化PermissionInterceptor
        /// </summary>
        /// <param name="target">目标对象</param>
        public PermissionInterceptor(object target)
        {
            // The target is the real service object; Invoke reads its metadata name from it, while
            // the called method comes from the invocation.
            this._target = target;
        }

        object IMethodInterceptor.Invoke(IMethodInvocation invocation)
        {
            MethodInfo mi = invocation.Method;

            // Only methods whose declaring type implements IService are checked; for anything else
            // all checking is skipped and the call proceeds directly.
            bool isService = typeof(IService).IsAssignableFrom(mi.DeclaringType);

            IBizAuthItemInfo authItemInfo = null;

            // Stays null unless both an auth item and a parameter to check are found; the finally
            // block disposes it only in that case.
            AuthCodeScope scope = null;

            // The returned start mark st is handed to EndWriteTraceLog in the finally block to
            // close this trace.
            long st = logger.BeginWriteTraceLog(LogLevel.Info, "进入拦截器：PermissionInterceptor");

            try
            {
                if (isService)
                {
                    IService service = _target as IService;

                    string metadataName = service.GetMetadataName();

                    // Used only in trace messages, e.g. metadata name Sales.Order and method Save
                    // give Sales.Order.Save.
                    string fullMethodName = metadataName + "." + mi.Name;

                    CheckingPermissionInfo paramAuthInfo = this.GetCheckingPermissionInfo(mi);

                    // A trailing AuthKey argument names the auth item explicitly and takes
                    // priority over the lookup by metadata name and method name.
                    if (invocation.Arguments != null && invocation.Arguments.Length > 0 && invocation.Arguments[invocation.Arguments.Length - 1] is AuthKey)
                    {
                        authItemInfo = PermissionCache.GetAuthItem(invocation.Arguments[invocation.Arguments.Length - 1] as AuthKey);
                    }
                    else
                    {
                        authItemInfo = GetAuthItemByOperation(metadataName, mi.Name);
                    }

                    // A scope is opened only when there is an auth item and a parameter to check;
                    // methods marked for custom checking, and methods whose parameter index stays
                    // -1, get no scope and no check here.
                    if (authItemInfo != null && paramAuthInfo != null && !paramAuthInfo.IsCustomChecking && paramAuthInfo.ParameterIndex >= 0)
                    {
                        int paramIndex = paramAuthInfo.ParameterIndex;
                        object value = invocation.Arguments[paramIndex];

                        PropertysCheckInfo pcinfo = null;
                        // Only entity arguments supply property information to the scope; criteria
                        // or key arguments pass a null PropertysCheckInfo.
                        if (value is VALRELIOEntity)
                        {
                            pcinfo = new PropertysCheckInfo(value as VALRELIOEntity);
                        }

                        scope = new AuthCodeScope(authItemInfo, pcinfo);
                    }

                    // When the scope's _isAll is set, or the item's label is None, the argument is
                    // not checked, but the scope still stays open for the call.
                    if (scope != null && !scope._isAll)
                    {
                        if (authItemInfo.Label != AuthItemLabel.None)
                        {
                            string authItemFullName = PermissionUtils.GetFullAuthItemName(authItemInfo);

                            long st1 = logger.BeginWriteTraceLog(LogLevel.Info, m => m("开始对方法:【{0}】绑定的权限项【{1}】验权。", fullMethodName, authItemFullName));

                            try
                            {
                                if (paramAuthInfo != null && !paramAuthInfo.IsCustomChecking && paramAuthInfo.ParameterIndex >= 0)
                                {
                                    int paramIndex = paramAuthInfo.ParameterIndex;
                                    object value = invocation.Arguments[paramIndex];

                                    // Query-labelled items limit what may be read by adding
                                    // conditions to the criteria argument; every other label
                                    // demands persistent-operation permission on the argument and
                                    // throws on failure, which stops the call before Proceed.
                                    if (authItemInfo.Label == AuthItemLabel.Query)
                                    {
                                        PermissionUtils.AppendPermissionConditionForRead(metadataName, value);
                                    }
                                    else
                                    {
                                        PermissionUtils.CheckDataOperationPermission(metadataName, value, true);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                logger.WriteExceptionLog(e);
                                // The exception is logged here and logged again by the outer catch
                                // as it propagates.
                                throw e;
                            }
                            finally
                            {
                                logger.EndWriteTraceLog(st1, LogLevel.Debug, m => m("对方法:【{0}】绑定的权限项【{1}】验权操作结束。", fullMethodName, authItemFullName));
                            }
                        }
                    }
                }
                // Also reached for non-service methods; the target runs while the scope, if any,
                // is still open.
                return invocation.Proceed();
            }
            catch (Exception e)
            {
                logger.WriteExceptionLog(e);
                throw e;
            }
            finally
            {
                // Disposal runs whether the call succeeded, failed the permission check or threw
                // inside the target.
                if (scope != null)
                {
                    scope.Dispose();
                }
                logger.EndWriteTraceLog(st, LogLevel.Debug, "离开拦截器：PermissionInterceptor");
            }
        }

        /// <summary>
        /// 获取当前方法的验权处理类
        /// </summary>
        /// <param name="mi"></param>
        /// <returns></returns>
        private CheckingPermissionInfo GetCheckingPermissionInfo(MethodInfo mi)
        {
            // Decides which argument is checked, where -1 means none. A CustomCheckingAttribute
            // wins and leaves the index at -1. Otherwise a PermissionDataAttribute gives the
            // index. Otherwise 0 is chosen when the first parameter is an entity, a Criteria or
            // KeyCriteria, or a key type, e.g. Save(OrderEntity e, bool flag) gives 0 and
            // Run(string code) gives -1.
            CheckingPermissionInfo resultInfo = new CheckingPermissionInfo();

            resultInfo.ParameterIndex = -1;

            //方法上取权限
            Attribute[] attrs = Attribute.GetCustomAttributes(mi, typeof(PermissionAttribute), false);

            // Attributes are read only from the method itself, without inheritance, and only types
            // derived from PermissionAttribute are considered.
            bool customCheck = attrs.Any(attr=> attr is CustomCheckingAttribute);

            if (customCheck)
            {
                resultInfo.IsCustomChecking = true;
                return resultInfo;
            }

            // If several PermissionDataAttribute instances are present, only the first one
            // returned is used.
            PermissionDataAttribute pda = (PermissionDataAttribute)attrs.FirstOrDefault(attr => attr is PermissionDataAttribute);

            if (pda != null)
            {
                resultInfo.ParameterIndex = pda.ParameterIndex;
            }
            else
            {
                //判断第一参数是否为实体，查询条件，KEY
                ParameterInfo[] paramAttrs = mi.GetParameters();

                if (paramAttrs.Length > 0)
                {
                    ParameterInfo pi = paramAttrs[0];
                    Type instanceType = pi.ParameterType;

                    if (typeof(IBaseEntity).IsAssignableFrom(instanceType))
                    {
                        resultInfo.ParameterIndex = 0;
                    }
                    else 
                    {
                        if (typeof(VALRELIO.Runtime.Biz.Query.KeyCriteria).IsAssignableFrom(instanceType) ||
                                typeof(VALRELIO.Runtime.Biz.Query.Criteria).IsAssignableFrom(instanceType) ||
                                AbstractKey.CheckKeyType(instanceType, false))
                        {
                            resultInfo.ParameterIndex = 0;
                        }
                    }
                }
            }

            return resultInfo;
        }

        /// <summary>
        /// Finds the auth item for an operation through the business component that owns the
        /// metadata; returns null when no component name is found.
        /// </summary>
        private IBizAuthItemInfo GetAuthItemByOperation(string metadataName, string operationName)
        {
            //先找到元数据对应的业务组件，从业务组件里找到对应操作的权限项
            IMetadataEngine engine = MetadataEngineFactory.Engine;

            IRootMetadataObject metadata = engine.GetObject(metadataName);

            if (metadata is IQueryEntityInfo)
            {
                IQueryEntityInfo queryEntity = metadata as IQueryEntityInfo;
                // Query entities may wrap other query entities, so the loop walks down the chain,
                // e.g. query Q1 over query Q2 over persistent entity Order ends at Order, whose
                // ExtData and full name are then used.
                while (!(queryEntity.Entity is IPersistentEntityInfo))
                {
                    queryEntity = queryEntity.Entity as IQueryEntityInfo;
                }
                metadata = queryEntity.Entity;
            }

            // The owning component name is normally read from the metadata's ExtData under
            // BizComp; the request context is the fallback when that is blank.
            string bizCompName = metadata.ExtData.GetValue("BizComp");

            //从数据注入中取数
            if (string.IsNullOrWhiteSpace(bizCompName))
            {
                var requestContext = VALRELIO.Runtime.Common.Context.DataContextManager.RequestContext;
                if (requestContext != null)
                {
                    bizCompName = requestContext.BizComponentName;
                }
            }

            if (bizCompName == null)
            {
                return null;
            }

            // The cache key combines the component name, the resolved metadata full name and the
            // method name, so the same method name can map to different items per component and
            // entity.
            OperationAuthKey key = new OperationAuthKey();
            key.BizComponentName = bizCompName;
            key.MetadataName = metadata.FullName;
            key.OperationName = operationName;

            IBizAuthItemInfo authItem = PermissionCache.GetAuthItem(key);

            return authItem;
        }
    }
}
