using VALRELIO.Auth.Service;

namespace VALRELIO.Auth.Permission
{
    /// <summary>
    /// 权限操作服务适配器接口
    /// </summary>
    public interface IAuthOptServiceAdapter
    {
        #region  支持额外传递实体参数
        /// <summary>
        /// 获取指定鉴权条目的授权者信息
        /// </summary>
        AuthorizeInfo GetUserAuthorizeInfo(string userId, string authItemCode);

        /// <summary>
        /// 获取用户是否有权限操作
        /// </summary>
        bool GetUserOptPermission(string userId, string authItemCode);

        /// <summary>
        /// 获取指定鉴权条目的授权者信息
        /// </summary>
        AuthorizeInfo GetUserAuthorizeInfo(string authItemCode);

        /// <summary>
        /// 获取用户是否有权限操作
        /// </summary>
        bool GetUserOptPermission(string authItemCode);
        #endregion
    }
}
