/*
 * Defines the permission-level exception, which gives its error codes the 'PMSE' prefix and, in
 * both constructors, points message lookup at PermissionResources in this exception's own
 * assembly.
 */
using VALRELIO.Runtime.Common;

namespace VALRELIO.Auth.Permission
{
    /// <summary>
    /// 框架权限级别异常
    /// </summary>
    public class VALRELIOPermissionErrorsException : VALRELIOException
    {
        protected override string ErrorCodePrefix
        {
            get
            {
                return "PMSE";
            }
        }

        public VALRELIOPermissionErrorsException(string errorCode, params object[] parameters)
            : base(errorCode, parameters)
        {
            Init();
        }

        public VALRELIOPermissionErrorsException(System.Exception e, string errorCode, params object[] parameters)
            : base(e, errorCode, parameters)
        {
            Init();
        }

        private void Init()
        {
            this.ResourceName = "PermissionResources";
            this.AssemblyName = typeof(VALRELIOPermissionErrorsException).Assembly.GetName().Name;
        }
    }
}
