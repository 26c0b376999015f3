/*
 * Static helpers that carry out permission checks for the current request. Data checks resolve a
 * metadata name, either given or taken from AuthCodeScope.Current, and build a
 * DefaultDataPermissionChecker bound to that metadata's service data source. The checker then
 * either demands permission on a value or appends read conditions to a criteria. Operation checks
 * and authorization lookups ask the current scope's AuthOptServiceAdapter about the session user
 * and the auth item's full name. LoadPermissionData translates a user's authorization into check
 * data and stores it in PermissionCheckDataScope.Current under the entity type name.
 */
using VALRELIO.Runtime.Metadata.Model.BizComponent;
using VALRELIO.Runtime.Metadata.Model.BizForm;
using VALRELIO.Auth.Service;
using VALRELIO.Runtime.Common.Context;
using VALRELIO.Runtime.Metadata.Model.Entity;
using VALRELIO.Auth.Permission.Impl;
using VALRELIO.Runtime.Metadata.Utils;
using VALRELIO.Runtime.Biz.Query;
using VALRELIO.Runtime.Biz.Service;
using VALRELIO.Runtime.Metadata.Engine;
using VALRELIO.Auth.Permission.Caching;
using VALRELIO.Runtime.EntityService.Conditions;
using VALRELIO.Runtime.Biz.Business;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Common.Logging;

namespace VALRELIO.Auth.Permission
{
    /// <summary>
    /// 权限验证工具类
    /// </summary>
    public static class PermissionUtils
    {
        public const string ScriptEngineName = "filterEngine";

        private static readonly IGTPLog logger = VALRELIOLogManager.GetLogger(typeof(PermissionUtils));

        /// <summary>
        /// A single translator instance is shared by GetPermissionFilterForRead and
        /// LoadPermissionData.
        /// </summary>
        private static PropertysCheckInfo.PersistentEntityAuthorizeTranslator _translator = new PropertysCheckInfo.PersistentEntityAuthorizeTranslator();

        /// <summary>
        /// An explicit name wins; a null name falls back to the current AuthCodeScope's
        /// MetadataName, and the result is null when no scope is open.
        /// </summary>
        private static string GetAuthRelationMetadataName(string metadataName)
        {
            if (metadataName != null)
                return metadataName;

            AuthCodeScope scope = AuthCodeScope.Current;
            if (scope == null)
                return null;

            return scope.MetadataName;
        }

        /// <summary>
        /// 获取数据权限验证器
        /// </summary>
        /// <returns></returns>
        public static IDataPermissionChecker GetPermissionChecker()
        {
            // Passing null forces the name to be taken from the current AuthCodeScope.
            string metadataName = GetAuthRelationMetadataName(null);

            return GetPermissionChecker(metadataName);
        }

        /// <summary>
        /// 获取数据权限验证器
        /// </summary>
        /// <param name="metadataName"></param>
        /// <returns></returns>
        public static IDataPermissionChecker GetPermissionChecker(string metadataName)
        {
            // A new checker is built on each call; its data source comes from the service
            // registered for the metadata name.
            DataPermissionChecker checker = new DefaultDataPermissionChecker(metadataName);

            checker.DataSourceName = ServiceFactory.GetServiceDataSourceName(metadataName);

            return checker;
        }

        /// <summary>
        /// 校验数据操作权限
        /// </summary>
        /// <param name="value"></param>
        /// <param name="throwOnFailure"></param>
        /// <returns></returns>
        public static bool CheckDataOperationPermission(object value, bool throwOnFailure)
        {
            // With no explicit name and no open scope there is nothing to check against, so the
            // call reports success.
            string metadataName = GetAuthRelationMetadataName(null);
            if (metadataName == null)
            {
                return true;
            }

            return PermissionUtils.CheckDataOperationPermission(metadataName, value, throwOnFailure);
        }

        /// <summary>
        /// 校验数据操作权限
        /// </summary>
        /// <param name="metadataName"></param>
        /// <param name="value"></param>
        /// <param name="throwOnFailure"></param>
        /// <returns></returns>
        public static bool CheckDataOperationPermission(string metadataName, object value, bool throwOnFailure)
        {
            IDataPermissionChecker checker = GetPermissionChecker(metadataName);

            // throwOnFailure decides whether a denial throws or only returns false.
            return checker.PersistentDemand(value, throwOnFailure);
        }

        /// <summary>
        /// 附加查询权限条件
        /// </summary>
        /// <param name="value"></param>
        public static void AppendPermissionConditionForRead(object value)
        {
            // A null name here makes the overload return without doing anything.
            string metadataName = GetAuthRelationMetadataName(null);

            AppendPermissionConditionForRead(metadataName, value);
        }

        /// <summary>
        /// 附加查询权限条件
        /// </summary>
        /// <param name="metadataName"></param>
        /// <param name="value"></param>
        public static void AppendPermissionConditionForRead(string metadataName, object value)
        {
            // The metadata check comes first, so a null value is rejected only when a metadata
            // name exists.
            if (metadataName == null)
            {
                return;
            }

            IExtendConditionInfo condition = null;
            if (value == null)
            {
                throw new VALRELIOPermissionErrorsException(PermissionErrorsErrorCode.CRITERIA_IS_NOT_ALLOWED_NULL);
            }
            // A ready condition is used as is; any other value, such as a key, is wrapped by
            // KeyCriteria.FromValue so the checker always receives a condition.
            if (value is IExtendConditionInfo)
            {
                condition = (IExtendConditionInfo)value;
            }
            else
            {
                condition = KeyCriteria.FromValue(value);
            }

            IDataPermissionChecker checker = GetPermissionChecker(metadataName);
            checker.AppendPermissionConditionForRead(condition);
        }

        /// <summary>
        /// 校验是否允许使用授权项做某事
        /// </summary>
        /// <param name="authItemInfo"></param>
        /// <returns></returns>
        public static bool PermissionAssert(IBizAuthItemInfo authItemInfo)
        {
            // With no session or no open scope the operation is allowed; the scope's adapter is
            // asked about the user's permission only when both exist.
            SessionContext sessionContext = DataContextManager.SessionContext;
            if (sessionContext == null)
                return true;

            AuthCodeScope scope = AuthCodeScope.Current;
            if (scope == null)
            {
                return true;
            }

            string authItemFullName = GetFullAuthItemName(authItemInfo);

            IAuthOptServiceAdapter svc = scope.AuthOptServiceAdapter;

            // The user ID is passed as a string, together with the full item name built by
            // GetFullAuthItemName.
            bool allow = svc.GetUserOptPermission(sessionContext.UserID.ToString(), authItemFullName);

            logger.WriteTraceLog(LogLevel.Debug, "对权限项" + authItemFullName + "校验的结果为：" + allow); 

            return allow;
        }

        /// <summary>
        /// 获取对应的授权项对应的权限数据
        /// </summary>
        /// <param name="authItemInfo"></param>
        /// <returns></returns>
        public static AuthorizeInfo GetPermissionData(IBizAuthItemInfo authItemInfo)
        {
            // Same preconditions as PermissionAssert, but null is returned instead of true when
            // the session or scope is missing.
            SessionContext sessionContext = DataContextManager.SessionContext;
            if (sessionContext == null)
                return null;

            AuthCodeScope scope = AuthCodeScope.Current;
            if (scope == null)
            {
                return null;
            }

            string authItemFullName = GetFullAuthItemName(authItemInfo);

            IAuthOptServiceAdapter svc = scope.AuthOptServiceAdapter;

            AuthorizeInfo authorize = svc.GetUserAuthorizeInfo(sessionContext.UserID.ToString(), authItemFullName);

            logger.WriteTraceLog(LogLevel.Debug, "对权限项" + authItemFullName + "校验的结果为：" + authorize); 

            return authorize;
        }

        /// <summary>
        /// Unlike the scope-based helpers, this builds an AuthOptService directly for the given
        /// user and item code, so it needs no session or scope. A missing authorization throws
        /// HAS_NO_DATA_PERMISSION, and the filter is translated without property information.
        /// </summary>
        public static Filter GetPermissionFilterForRead(string userid, string authItemCode)
        {
            AuthOptService authOptService = new AuthOptService();

            AuthorizeInfo authorize = authOptService.GetUserAuthorizeInfo(userid, authItemCode);
            if (authorize == null)
                throw new VALRELIOPermissionException(PermissionErrorCode.HAS_NO_DATA_PERMISSION, userid);

            // The authorization's TypeName names the persistent entity whose metadata drives the
            // translation.
            IPersistentEntityInfo pei = MetadataEngineFactory.Engine.GetObject<IPersistentEntityInfo>(authorize.TypeName);

            PermissionCheckDataBuilder proc = new PermissionCheckDataBuilder(pei);

            Filter filter = PermissionUtils._translator.Translate(authorize, proc, null);

            return filter;
        }

        /// <summary>
        /// 获取授权项完整的名称（包含元数据名称）
        /// </summary>
        /// <param name="authItemInfo"></param>
        /// <returns></returns>
        internal static string GetFullAuthItemName(IBizAuthItemInfo authItemInfo)
        {
            // The item name is qualified by its parent form, e.g. form Sales.OrderForm and item
            // Edit give Sales.OrderForm.Edit.
            IBizFormInfo bizFormInfo = MetadataUtils.GetParent<IBizFormInfo>(authItemInfo);

            string authItemFullName = bizFormInfo.FullName + "." + authItemInfo.Name;

            return authItemFullName;
        }


        /// <summary>
        /// 加载一个授权项的数据项
        /// </summary>
        /// <param name="authItemInfo"></param>
        /// <param name="pcinfo"></param>
        /// <returns></returns>
        internal static string LoadPermissionData(IBizAuthItemInfo authItemInfo, PropertysCheckInfo pcinfo)
        {
            // Returns null when nothing applies: label None, no session, no scope, no
            // authorization, or a relative condition that translates to no filter. Otherwise it
            // returns the authorization's entity type name, even when no check data was stored.
            if (authItemInfo.Label == AuthItemLabel.None)
            {
                //如果授权项验证类型为“无验证”，则不需要处理。
                return null;
            }
            SessionContext sessionContext = DataContextManager.SessionContext;
            if (sessionContext == null)
                return null;

            AuthCodeScope scope = AuthCodeScope.Current;
            if (scope == null)
            {
                return null;
            }

            string authItemFullName = GetFullAuthItemName(authItemInfo);

            IAuthOptServiceAdapter svc = scope.AuthOptServiceAdapter;

            // The authorization's DataState chooses the branch below.
            AuthorizeInfo authorize = svc.GetUserAuthorizeInfo(sessionContext.UserID.ToString(), authItemFullName);

            if (authorize == null)
            {
                logger.WriteTraceLog(LogLevel.Debug, string.Format("未找到当前用户在权限项【{0}】上数据权限信息", authItemFullName));
                return null;
            }

            switch (authorize.DataState)
            {
                case AuthorizeDataState.ConditionRelativePermission:
                    {
                        //将授权验证信息放到权限上下文（PermissionCheckDataScope）中.
                        IPersistentEntityInfo pei = MetadataEngineFactory.Engine.GetObject<IPersistentEntityInfo>(authorize.TypeName);

                        PermissionCheckDataBuilder proc = new PermissionCheckDataBuilder(pei);

                        // pcinfo lets the translator take the entity's property values into
                        // account; a null filter means there is no condition, and nothing is
                        // stored.
                        Filter filter = PermissionUtils._translator.Translate(authorize, proc, pcinfo);

                        if (filter == null)
                        {
                            return null;
                        }

                        PermissionCheckDataScope pcdScope = PermissionCheckDataScope.Current;

                        // Property names from the authorization's Operators are added before
                        // ToPermissionData, so the built check data includes them.
                        proc.AddPropertyNames(authorize.Operators);

                        PermissionCheckData checkData = proc.ToPermissionData();
                        checkData.Condition = filter.ToCondition();
                        // The check data is stored under the entity type name in the current
                        // PermissionCheckDataScope.
                        pcdScope.SetData(authorize.TypeName, checkData);
                        logger.WriteTraceLog(LogLevel.Debug, string.Format("当前用户在权限【{0}】上调用生成的数据校验脚本语句为：{1}", authItemFullName, checkData.ScriptCondition ?? "null"));
                    }
                    break;
                // Unlimited access stores no check data but still returns the type name.
                case AuthorizeDataState.ConditionUnlimited:
                    logger.WriteTraceLog(LogLevel.Debug, string.Format("当前用户在在权限【{0}】上数据权限无限制", authItemFullName));
                    break;
                case AuthorizeDataState.ConditionImpossible:
                    {
                        // No access is recorded as check data whose condition never matches, with
                        // an empty property list.
                        PermissionCheckData checkData = new PermissionCheckData("false", null, null, new string[] { }); //无权
                        checkData.Condition = Runtime.EntityService.Conditions.Condition.AlwaysFalse();
                        PermissionCheckDataScope pcdScope = PermissionCheckDataScope.Current;
                        pcdScope.SetData(authorize.TypeName, checkData);
                        logger.WriteTraceLog(LogLevel.Debug, string.Format("当前用户在在权限【{0}】上无数据权限", authItemFullName));
                    }
                    break;
            }

            // The switch has no default branch, so any other DataState also returns the type name
            // without storing data.
            return authorize.TypeName;
        }
    }
}
