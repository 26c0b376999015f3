/*
 * Enters the checker's safe permission scope on construction and leaves it on Dispose, so a using
 * block brackets the code run inside that scope.
 */
using System;

using VALRELIO.Auth.Permission.Impl;

namespace VALRELIO.Auth.Permission
{
    /// <summary>
    /// 权限安全上下文
    /// </summary>
    public class SafePermissionScope : IDisposable
    {
        /// <summary>
        /// 安全权限校验器
        /// </summary>
        private IDataPermissionChecker _checker;

        /// <summary>
        /// 释放标志
        /// </summary>
        private bool _disposed = false;

        /// <summary>
        /// 构造函数。
        /// </summary>
        /// <param name="checker">安全权限校验器</param>
        public SafePermissionScope(IDataPermissionChecker checker)
        {
            this._checker = checker;
            // A null checker makes this call throw.
            checker.EnterSafePermissionScope();
        }

        /// <summary>
        /// 退出上下文。
        /// </summary>
        public void Dispose()
        {
            // Repeated Dispose calls leave the scope only once.
            if (!this._disposed)
            {
                _checker.LeaveSafePermissionScope();
                this._disposed = true;
            }
        }
    }
}
