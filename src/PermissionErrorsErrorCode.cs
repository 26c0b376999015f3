/*
 * String error codes for value-check failures: an unsupported comparison value, and a null
 * comparison criterion.
 */
namespace VALRELIO.Auth.Permission
{
    public static class PermissionErrorsErrorCode
    {
        /// <summary>
        /// 不支持校验比较的值
        /// </summary>
        public const string NOT_SUPPORT_CHECKED_VALUE = "000001$NOT_SUPPORT_CHECKED_VALUE";
        /// <summary>
        /// 校验的值比较对象不能为空
        /// </summary>
        public const string CRITERIA_IS_NOT_ALLOWED_NULL = "000002$CRITERIA_IS_NOT_ALLOWED_NULL";
    }
}
