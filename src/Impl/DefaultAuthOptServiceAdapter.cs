/*
 * Supplies the default permission adapter, which forwards both userId-based queries unchanged to
 * an AuthOptService created in its constructor.
 */
using System;
using VALRELIO.Auth.Service;
using VALRELIO.Runtime.Common.Context;

namespace VALRELIO.Auth.Permission.Impl
{
    /// <summary>
    /// 缺省的权限服务适配器
    /// <para>通过调用授权服务对象完成用户授权信息和操作权限的查询。</para>
    /// </summary>
    /// <remarks>
    /// <para>一定必须是线程安全的,在公共实现中做出了必要的线程安全保证</para>
    /// </remarks>
    internal class DefaultAuthOptServiceAdapter : AbstractAuthOptServiceAdapter
    {
        private AuthOptService _service = null;

        internal DefaultAuthOptServiceAdapter()
        {
            // Each adapter owns its own AuthOptService, and Instance builds a fresh adapter
            // whenever no thread override applies, so those adapters do not share a service.
            this._service = new AuthOptService();
        }

        #region IAuthOptServiceAdapter Members

        public override AuthorizeInfo GetUserAuthorizeInfo(string userId, string authItemCode)
        {
            return _service.GetUserAuthorizeInfo(userId, authItemCode);
        }

        public override bool GetUserOptPermission(string userId, String authItemCode)
        {
            return _service.GetUserOptPermission(userId, authItemCode);
        }

        #endregion IAuthOptServiceAdapter Members
    }
}
