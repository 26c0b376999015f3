// 替身（stand-in）：VALRELIO 平台的业务服务部分（VALRELIO.Runtime.Biz.Service）。
using System.Collections.Concurrent;
using System.Reflection;
using AopAlliance.Aop;
using AopAlliance.Intercept;

namespace VALRELIO.Runtime.Biz.Service
{
    /// <summary>
    /// 业务服务
    /// </summary>
    public interface IService
    {
        string GetMetadataName();
    }

    /// <summary>
    /// 为业务服务创建通知的工厂
    /// </summary>
    public interface IAdviceFactory
    {
        IAdvice CreateAdvice(object target);
    }

    /// <summary>
    /// 服务工厂：元数据对应的数据源
    /// </summary>
    public static class ServiceFactory
    {
        private static readonly ConcurrentDictionary<string, string> _dataSources = new ConcurrentDictionary<string, string>();

        public static void SetServiceDataSourceName(string metadataName, string dataSourceName)
        {
            _dataSources[metadataName] = dataSourceName;
        }

        public static string GetServiceDataSourceName(string metadataName)
        {
            string name;
            return metadataName != null && _dataSources.TryGetValue(metadataName, out name) ? name : "default";
        }
    }

    /// <summary>
    /// 平台的方法调用：在目标对象上调用方法
    /// </summary>
    public class ServiceMethodInvocation : IMethodInvocation
    {
        private readonly object _target;

        public ServiceMethodInvocation(object target, MethodInfo method, params object[] arguments)
        {
            _target = target;
            Method = method;
            Arguments = arguments;
        }

        public MethodInfo Method { get; private set; }

        public object[] Arguments { get; private set; }

        public object Proceed()
        {
            return Method.Invoke(_target, Arguments);
        }
    }
}
