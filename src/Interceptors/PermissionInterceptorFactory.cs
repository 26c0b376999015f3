/*
 * Supplies the AOP framework with permission advice, creating a new PermissionInterceptor bound to
 * each target object passed in.
 */
using AopAlliance.Aop;
using VALRELIO.Runtime.Biz.Service;

namespace VALRELIO.Auth.Permission.Interceptors
{
    class PermissionInterceptorFactory : IAdviceFactory
    {
        public IAdvice CreateAdvice(object target)
        {
            return new PermissionInterceptor(target);
        }
    }
}
