using System;

namespace VALRELIO.Auth.Permission
{
    /// <summary>
    /// 权限代码特性，用于标识希望获取到权限处理
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = true)]
    [Obsolete]
    internal class AuthCodeAttribute : Attribute
    {
    }
}
