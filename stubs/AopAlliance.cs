// 替身（stand-in）：AOP Alliance 接口（AopAlliance.Aop、AopAlliance.Intercept），无可用的包。
using System.Reflection;

namespace AopAlliance.Aop
{
    /// <summary>
    /// 通知的标记接口
    /// </summary>
    public interface IAdvice
    {
    }
}

namespace AopAlliance.Intercept
{
    /// <summary>
    /// 方法调用
    /// </summary>
    public interface IMethodInvocation
    {
        MethodInfo Method { get; }

        object[] Arguments { get; }

        object Proceed();
    }

    /// <summary>
    /// 方法拦截器
    /// </summary>
    public interface IMethodInterceptor : AopAlliance.Aop.IAdvice
    {
        object Invoke(IMethodInvocation invocation);
    }
}
