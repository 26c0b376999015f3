/*
 * Defines the exception type for permission failures. It carries an error code plus message
 * parameters and tags each instance with the "PMS" prefix and this assembly's resource names.
 */
using VALRELIO.Runtime.Common;

namespace VALRELIO.Auth.Permission
{
    public class VALRELIOPermissionException : VALRELIOBizException
    {
        public VALRELIOPermissionException(string errorCode, params object[] parameters)
            : base(errorCode, parameters)
        {
            Init();
        }

        public VALRELIOPermissionException(System.Exception e, string errorCode, params object[] parameters)
            : base(e, errorCode, parameters)
        {
            Init();
        }

        /// <summary>
        /// Both constructors call this, so every instance carries the same resource and assembly
        /// names.
        /// </summary>
        private void Init()
        {
            ResourceName = "PermissionResources";
            AssemblyName = "VALRELIO.Auth.Permission";
        }

        /// <summary>
        /// Overrides the base class's error-code prefix with "PMS" for every permission error.
        /// </summary>
        protected override string ErrorCodePrefix
        {
            get
            {
                return "PMS";
            }
        }
    }
}
