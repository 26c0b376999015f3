/*
 * Marks a method whose argument at ParameterIndex is to be filtered by data permission.
 */
using System;

namespace VALRELIO.Auth.Permission
{
    /// <summary>
    /// 对数据进行权限过滤
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class PermissionDataAttribute : PermissionAttribute
    {
        private int _parameterIndex;

        /// <summary>
        /// 进行权限过滤的参数序号
        /// </summary>
        public int ParameterIndex
        {
            get { return _parameterIndex; }
        }

        /// <summary>
        /// 按参数序号构造
        /// </summary>
        /// <param name="index">参数序号,以0开始</param>
        public PermissionDataAttribute(int index)
        {
            // The zero-based index is stored without any range check.
            _parameterIndex = index;
        }
    }
}
