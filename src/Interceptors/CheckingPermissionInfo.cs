/*
 * Per-method result that tells the interceptor whether checking is custom and which argument index
 * to check.
 */
namespace VALRELIO.Auth.Permission.Interceptors
{
    internal class CheckingPermissionInfo
    {
        public bool IsCustomChecking { get; set; }

        public int ParameterIndex { get; set; }
    }
}
