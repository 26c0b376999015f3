/*
 * Defines the error-code strings passed to VALRELIOPermissionException when a function or data
 * permission fails or a permission filter cannot be converted.
 */
namespace VALRELIO.Auth.Permission
{
    /// <summary>
    /// AuthCodeScope passes HAS_NO_PERMISSION with the user name, form description and item
    /// description as message parameters.
    /// </summary>
    public static class PermissionErrorCode
    {
        /// <summary>
        /// 没有权限
        /// </summary>
        public const string HAS_NO_PERMISSION = "000001$HAS_NO_PERMISSION";

        /// <summary>
        /// 没有数据权限
        /// </summary>
        public const string HAS_NO_DATA_PERMISSION = "000002$HAS_NO_DATA_PERMISSION";

        /// <summary>
        /// 权限过滤转换异常
        /// </summary>
        public const string CONVERT_PERMISSION_FILTER_FAILURE = "000003$CONVERT_PERMISSION_FILTER_FAILURE";

        /// <summary>
        /// 安全权限范围离开异常
        /// </summary>
        public static string SAFE_PERMISSION_SCOPE_LEAVE_ERROR = "000004$SAFE_PERMISSION_SCOPE_LEAVE_ERROR";
    }
}
