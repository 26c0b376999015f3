/*
 * Opens a per-thread, nested permission context around a unit of work and fills the auth-item
 * cache from metadata. Constructing a scope resolves an auth item, either directly or from a code
 * of the form "ComponentFullName.ItemName", and asks PermissionUtils for the current user's
 * authorization. If access is denied, it logs, unwinds itself and throws
 * VALRELIOPermissionException; otherwise it loads data permissions and becomes Current for the
 * thread. Scopes chain through _preScope and a thread-static depth counter, so they must be
 * disposed in last-in, first-out order. Initialize walks every BizForm and stores each auth item
 * in PermissionCache under component-, page- and operation-based keys.
 */
using System;
using VALRELIO.Runtime.Common;
using VALRELIO.Runtime.Common.Context;
using VALRELIO.Runtime.Common.Asserts;
using VALRELIO.Runtime.Common.Logging;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Metadata.Model.BizComponent;
using VALRELIO.Runtime.Metadata.Engine;
using VALRELIO.Auth.Service;
using VALRELIO.Auth.Permission.Impl;
using VALRELIO.Auth.Permission.Caching;
using VALRELIO.Runtime.Metadata.Model.Entity;
using VALRELIO.Runtime.Metadata.Model.OperationModel;
using VALRELIO.Runtime.Metadata.Model.BizService;
using VALRELIO.Runtime.Metadata.Model.BizForm;
using VALRELIO.Runtime.Metadata.Utils;

namespace VALRELIO.Auth.Permission
{
    /// <summary>
    /// 权限代码范围约束，用于提供权限系统上下文支持
    /// </summary>
    public class AuthCodeScope : IDisposable
    {
        private static IGTPLog logger = VALRELIOLogManager.GetLogger<AuthCodeScope>();
        /// <summary>
        /// Depth of open scopes on this thread. Each constructor raises it and each successful
        /// Dispose lowers it. Because it is ThreadStatic, every thread starts at the default 0.
        /// </summary>
        [ThreadStatic]
        private static int _recursiveLevel = 0;
        /// <summary>
        /// Innermost scope on this thread. Dispose restores it to the saved outer scope.
        /// </summary>
        [ThreadStatic]
        private static AuthCodeScope _current = null;

        /// <summary>
        /// Depth captured when this scope was created. Dispose compares it with _recursiveLevel to
        /// detect out-of-order disposal.
        /// </summary>
        private int _currentLevel;
        private bool _disposed;

        /// <summary>
        /// Scope that was Current when this one was built. It is restored on Dispose, including
        /// when the constructor's own check fails.
        /// </summary>
        private AuthCodeScope _preScope;

        private IBizAuthItemInfo _authItemInfo = null;
        internal IBizAuthItemInfo AuthItem { get { return _authItemInfo; } }
        private long _beginLogId;

        /// <summary>
        /// Copied from AuthorizeInfo.AllAccept only when authorization data was found; otherwise it
        /// stays false.
        /// </summary>
        internal bool _isAll;

        /// <summary>
        /// Created only when an auth item is supplied and disposed together with this scope.
        /// </summary>
        private PermissionCheckDataScope _permissionDataScope;

        private string _metadataName;

        private IAuthOptServiceAdapter _authOptServiceAdapter;

        public static AuthCodeScope Current { get { return _current; } }

        /// <summary>
        /// 退出权限上下文范围
        /// </summary>
        public void Dispose()
        {
            // A second Dispose does nothing once _disposed is set. The finalizer passes false, so
            // it never unwinds the thread state.
            if (!_disposed)
            {
                Dispose(true);
            }
        }


        /// <summary>
        /// Cache lookups by AuthKey find nothing until this has run. Only BizForm root objects are
        /// visited.
        /// </summary>
        internal static void Initialize()
        {
            IMetadataEngine engine = MetadataEngineFactory.Engine;

            engine.VisitObjects(MetadataVisitCallback, RootObjectType.BizForm);


        }


        /// <summary>
        /// Gets the metadata obj.
        /// </summary>
        /// <value>The metadata obj.</value>
        public string MetadataName
        {
            get { return _metadataName; }
        }


        public IAuthOptServiceAdapter AuthOptServiceAdapter
        {
            get { return _authOptServiceAdapter; }
        }




        /// <summary>
        /// 权限代码范围构造函数
        /// </summary>
        /// <param name="authCode">权限代码</param>
        public AuthCodeScope(string authCode)
            : this(authCode, null)
        {
        }

        /// <summary>
        /// The code is split at its last dot: "A.B.Orders.Approve" looks up component "A.B.Orders"
        /// and item "Approve". A null or empty code yields a null item, which produces an unchecked
        /// scope.
        /// </summary>
        public AuthCodeScope(string authCode, PropertysCheckInfo pcinfo)
            : this(GetAuthItemByAuthItemCode(authCode), pcinfo)
        {
        }

        public AuthCodeScope(IBizAuthItemInfo authItemInfo, PropertysCheckInfo pcinfo)
            : this(authItemInfo, true, pcinfo)
        {
        }

        public AuthCodeScope(IBizAuthItemInfo authItemInfo)
            : this(authItemInfo, null)
        {
        }

        /// <summary>
        /// 权限代码范围构造函数
        /// </summary>
        /// <param name="authItemInfo">权限项元数据</param>
        /// <param name="initial">是否进行初始化</param>
        public AuthCodeScope(IBizAuthItemInfo authItemInfo, bool initial, PropertysCheckInfo pcinfo)
        {
            _authOptServiceAdapter = AbstractAuthOptServiceAdapter.Instance;
            // The depth is raised before the null check, so even a scope with no auth item counts
            // as a level. For example, inside one open scope this one gets level 2 and must be
            // disposed before the outer one.
            _currentLevel = _recursiveLevel = _recursiveLevel + 1;
            _preScope = _current;
            // With a null item the scope does not become Current, runs no check and writes no
            // begin log, but Dispose still lowers the depth and restores _preScope.
            if (authItemInfo == null)
                return;

            SessionContext context = DataContextManager.SessionContext;

            // The scope becomes Current before the permission check so that the Dispose call on
            // denial has a consistent state to roll back.
            _current = this;
            _permissionDataScope = new PermissionCheckDataScope();

            _authItemInfo = authItemInfo;
            if (authItemInfo != null)
            {
                if (initial)
                {
                    AuthorizeInfo authorizeInfo = PermissionUtils.GetPermissionData(authItemInfo);

                    // A missing AuthorizeInfo is treated as no permission.
                    bool permission = authorizeInfo != null && authorizeInfo.Permission;
                    if (authorizeInfo != null)
                    {
                        _isAll = authorizeInfo.AllAccept;
                    }
                    if (!permission)
                    {
                        //存在用户，但是没有权限
                        IBizFormInfo bizFormInfo = MetadataUtils.GetParent<IBizFormInfo>(authItemInfo);

                        // Aliases are used in the message when they are non-blank; otherwise the
                        // form's FullName and the item's Name are used.
                        string bizCompDesc = bizFormInfo.Alias.ToString();
                        string authDesc = authItemInfo.Alias.ToString();

                        logger.WriteTraceLog(LogLevel.INFO, string.Format("当前用户【{0}】没有执行【{1}.{2}】的功能权限", context?.UserName, bizFormInfo.FullName, authItemInfo.Name));
                        // The caller never receives this object when the constructor throws, so
                        // the depth counter and Current are rolled back here first.
                        Dispose();

                        throw new VALRELIOPermissionException(PermissionErrorCode.HAS_NO_PERMISSION, context?.UserName,
                              String.IsNullOrWhiteSpace(bizCompDesc) ? bizFormInfo.FullName : bizCompDesc, String.IsNullOrWhiteSpace(authDesc) ? authItemInfo.Name : authDesc);
                    }
                    // With initial false, neither the permission check nor the data loading runs;
                    // the scope only becomes Current.
                    LoadPermissionData(pcinfo);
                }
            }

            // The returned id is closed by EndWriteTraceLog in Dispose.
            _beginLogId = logger.BeginWriteTraceLog(LogLevel.DEBUG,
                m => m("进入新的权限项上下文范围，当前嵌套层级为:{0}", _currentLevel));

        }

        /// <summary>
        /// 加载权限
        /// </summary>
        public void LoadPermissionData(PropertysCheckInfo pcinfo)
        {
            // Each call replaces _metadataName; pcinfo may be null, as in the parameterless
            // overload.
            _metadataName = PermissionUtils.LoadPermissionData(_authItemInfo,pcinfo);
        }


        public void LoadPermissionData()
        {
            LoadPermissionData(null);
        }

        /// <summary>
        /// 对权限元数据进行检查
        /// </summary>
        /// <param name="rootObject"></param>
        private static void MetadataVisitCallback(IRootMetadataObject rootObject, ref bool cancel)
        {
            // Non-form root objects are ignored, and cancel is never set, so every root is
            // visited.
            var bizFormInfo = rootObject as IBizFormInfo;
            if (bizFormInfo != null)
            {
                ProcessAuthItem(bizFormInfo);
            }
        }

        internal static void ProcessAuthItem(IBizFormInfo componentInfo)
        {
            if (componentInfo != null)
            {
                // Entries are written once per binding, so an auth item with no bindings gets no
                // cache entry at all, not even under its component key.
                foreach (IBizAuthItemInfo authItemInfo in componentInfo.AuthItems)
                {
                    foreach (IAuthBindingInfo authBinding in authItemInfo.Bindings)
                    {
                        // Each binding first re-stores the item under the component-plus-item-name
                        // key, then under a key built from the binding.
                        AuthKey key = new BizCompAuthKey()
                        {
                            BizComponentName = componentInfo.FullName,
                            AuthItemName = authItemInfo.Name
                        };
                        PermissionCache.SetAuthItem(key, authItemInfo);

                        // For any other binding type, key stays the component key, and the second
                        // SetAuthItem repeats the first.
                        switch (authBinding.BindingType)
                        {
                            case AuthBindingType.ComponentAccess:
                                key = new UIObjectAuthKey()
                                {
                                    BizComponentName = componentInfo.FullName,
                                    PageName = authBinding.MetadataObjectName
                                };
                                break;
                            case AuthBindingType.EnabledOperation:
                                key = new UIObjectAuthKey()
                                {
                                    BizComponentName = componentInfo.FullName,
                                    PageName = authBinding.MetadataObjectName,
                                    PageAction = authBinding.PageAction
                                };
                                break;
                            case AuthBindingType.VisibleOperation:
                                key = new UIObjectAuthKey()
                                {
                                    BizComponentName = componentInfo.FullName,
                                    PageName = authBinding.MetadataObjectName,
                                    PageState = authBinding.PageState
                                };
                                break;
                            case AuthBindingType.Extension:
                                key = new OperationAuthKey()
                                {
                                    BizComponentName = componentInfo.FullName,
                                    MetadataName = authBinding.MetadataObjectName,
                                    OperationName = authBinding.ServiceOperation
                                };
                                break;
                        }
                        PermissionCache.SetAuthItem(key, authItemInfo);
                    }
                }
            }
        }

        /// <summary>
        /// 根据权限项编码获取权限项
        /// </summary>
        /// <param name="authItemCode"></param>
        /// <returns></returns>
        internal static IBizAuthItemInfo GetAuthItemByAuthItemCode(string authItemCode)
        {
            if (String.IsNullOrEmpty(authItemCode))
            {
                return null;
            }

            int index = authItemCode.LastIndexOf('.');
            // Rejects codes without a dot, with a leading dot, or ending in a dot, for example
            // "Approve", ".Approve" or "A.B.".
            if (index <= 0 || index == authItemCode.Length - 1)
            {
                logger.WriteTraceLog(LogLevel.FATAL, "权限项编码[" + authItemCode + "]必须包含业务组件全名称和权限项名称");
                throw new ArgumentOutOfRangeException("权限项编码必须包含业务组件全名称和权限项名称，以'.'分隔");
            }

            string bizCompFullName = authItemCode.Substring(0, index);
            string operationName = authItemCode.Substring(index + 1);

            BizComponentInfo bizComponentInfo =
                                    MetadataEngineFactory.Engine.GetObject<BizComponentInfo>(
                                        bizCompFullName);
            // Names are compared with ==, which is ordinal and case-sensitive. The method returns
            // null if no auth item matches.
            foreach (IBizAuthItemInfo bizAuthItemInfo in bizComponentInfo.AuthItems)
            {
                if (bizAuthItemInfo.Name == operationName)
                {
                    return bizAuthItemInfo;
                }
            }
            return null;
        }


        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Example: with an outer scope at level 1 and an inner scope at level 2, disposing
                // the outer first sees 2 != 1 and throws. Nothing is changed and _disposed stays
                // false.
                if (_recursiveLevel != _currentLevel)
                {
                    logger.WriteTraceLog(LogLevel.FATAL, "权限项上下文作用域没有按照后进先出的方式退出");
                    throw new InvalidOperationException("权限项上下文作用域没有按照后进先出的方式退出");
                }
                _recursiveLevel--;

                _current = _preScope;//回滚预生效的Scope
                _disposed = true;

                logger.EndWriteTraceLog(_beginLogId, LogLevel.INFO, "退出新的权限项上下文范围，当前嵌套层级为: " + _currentLevel);

                // Null when the scope was built with a null auth item.
                if (_permissionDataScope != null)
                {
                    _permissionDataScope.Dispose();
                }
            }
        }

        private string GetAuthFullName(IBizAuthItemInfo authItemInfo)
        {
            IBizFormInfo bizFormInfo = MetadataUtils.GetParent<IBizFormInfo>(authItemInfo);
            // Produces "FormFullName.ItemName", the same shape that GetAuthItemByAuthItemCode
            // parses.
            return bizFormInfo.FullName + "." + authItemInfo.Name;
        }

        /// <summary>
        /// Dispose(false) does nothing, so only an explicit Dispose pops this scope off the thread.
        /// </summary>
        ~AuthCodeScope()
        {
            Dispose(false);
        }

    }
}
