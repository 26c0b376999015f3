/*
 * Provides the shared base for adapters that look up a user's authorization info and operation
 * permission. Subclasses implement the overloads that take a userId. The single-argument overloads
 * fill in the user from the current session context. The static Instance property returns the
 * adapter to use, and it honours a per-thread override only when the runtime is in thread-local
 * mode.
 */
using VALRELIO.Auth.Permission.Caching;
using VALRELIO.Auth.Permission.Impl;
using VALRELIO.Auth.Service;
using VALRELIO.Runtime.Common;
using VALRELIO.Runtime.Common.Context;
using System;

namespace VALRELIO.Auth.Permission
{
    /// <summary>
    /// 权限服务的接口适配器公共实现
    /// <para>公共实现内部完成了一些通用操作：如从会话上下文获取当前用户的UserId。</para>
    /// </summary>
    ///
    /// <remarks>
    /// <para>一定必须是线程安全的</para>
    /// </remarks>
    public abstract class AbstractAuthOptServiceAdapter : IAuthOptServiceAdapter
    {
        #region IAuthServiceAdapter Members

        public static IAuthOptServiceAdapter Instance
        {
            get 
            {
                // Outside thread-local mode, or before a value has been set on this thread, every
                // read builds a new DefaultAuthOptServiceAdapter.
                return RuntimeResolver.ThreadLocalMode && _staticThreadInstance != null ? _staticThreadInstance : new DefaultAuthOptServiceAdapter();
            }

            set
            {
                // Outside thread-local mode the assigned value is discarded, so the getter keeps
                // returning fresh default adapters.
                if (RuntimeResolver.ThreadLocalMode)
                {
                    _staticThreadInstance = value;
                }
            }
        }

        /// <summary>
        /// ThreadStatic gives each thread its own slot, so an override set on one thread is
        /// invisible to other threads and starts as null on a new thread.
        /// </summary>
        [ThreadStatic]
        private static IAuthOptServiceAdapter _staticThreadInstance;

        #endregion IAuthServiceAdapter Members

        #region IAuthOptServiceAdapter Members

        public abstract AuthorizeInfo GetUserAuthorizeInfo(string userId, string authItemCode);

        public abstract bool GetUserOptPermission(string userId, String authItemCode);

        public AuthorizeInfo GetUserAuthorizeInfo(string authItemCode)
        {
            SessionContext sessionContext = DataContextManager.SessionContext;
            // The session's UserID is converted to a string and passed to the subclass's
            // two-argument overload.
            return GetUserAuthorizeInfo(sessionContext.UserID.ToString(), authItemCode);
        }

        public bool GetUserOptPermission(string authItemCode)
        {
            SessionContext sessionContext = DataContextManager.SessionContext;
            return GetUserOptPermission(sessionContext.UserID.ToString(), authItemCode);
        }

        #endregion IAuthOptServiceAdapter Members
    }
}
