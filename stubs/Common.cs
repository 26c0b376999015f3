// 替身（stand-in）：VALRELIO 平台的公共部分（VALRELIO.Runtime.Common：异常、上下文、缓存、日志）。
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Threading;

namespace VALRELIO.Runtime.Common
{
    /// <summary>
    /// 平台异常：错误码形如 000001$HAS_NO_PERMISSION，消息取自程序集中的资源
    /// </summary>
    public abstract class VALRELIOException : Exception
    {
        private readonly string _errorCode;
        private readonly object[] _parameters;

        protected VALRELIOException(string errorCode, params object[] parameters)
            : this(null, errorCode, parameters)
        {
        }

        protected VALRELIOException(Exception e, string errorCode, params object[] parameters)
            : base(errorCode, e)
        {
            _errorCode = errorCode;
            _parameters = parameters ?? new object[0];
        }

        protected abstract string ErrorCodePrefix { get; }

        public string ResourceName { get; protected set; }

        public string AssemblyName { get; protected set; }

        /// <summary>
        /// 显示的错误码：前缀 + 数字，如 PMS000001
        /// </summary>
        public string ErrorCode
        {
            get { return ErrorCodePrefix + _errorCode.Split('$')[0]; }
        }

        public override string Message
        {
            get
            {
                string name = _errorCode.Contains("$") ? _errorCode.Substring(_errorCode.IndexOf('$') + 1) : _errorCode;
                string text = null;
                if (ResourceName != null && AssemblyName != null)
                {
                    var resources = new ResourceManager(AssemblyName + "." + ResourceName, Assembly.Load(AssemblyName));
                    try
                    {
                        text = resources.GetString(name);
                    }
                    catch (MissingManifestResourceException)
                    {
                    }
                }
                if (text == null)
                {
                    return ErrorCode + " " + string.Join(", ", _parameters);
                }
                return string.Format(CultureInfo.InvariantCulture, text, _parameters);
            }
        }
    }

    /// <summary>
    /// 业务异常
    /// </summary>
    public abstract class VALRELIOBizException : VALRELIOException
    {
        protected VALRELIOBizException(string errorCode, params object[] parameters)
            : base(errorCode, parameters)
        {
        }

        protected VALRELIOBizException(Exception e, string errorCode, params object[] parameters)
            : base(e, errorCode, parameters)
        {
        }
    }

    /// <summary>
    /// 运行时解析开关
    /// </summary>
    public static class RuntimeResolver
    {
        public static bool ThreadLocalMode { get; set; }
    }
}

namespace VALRELIO.Runtime.Common.Asserts
{
    /// <summary>
    /// 占位：src/ 引用了该命名空间，但未使用其中的成员
    /// </summary>
    internal static class NamespaceMarker
    {
    }
}

namespace VALRELIO.Runtime.Common.Context
{
    /// <summary>
    /// 会话上下文，宿主在登录时设置
    /// </summary>
    public class SessionContext
    {
        public string UserID { get; set; }

        public string UserName { get; set; }
    }

    /// <summary>
    /// 请求上下文，每个线程一个
    /// </summary>
    public class RequestContext
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public string BizComponentName { get; set; }

        public object GetValue(string key)
        {
            object value;
            return _values.TryGetValue(key, out value) ? value : null;
        }

        public void SetValue(string key, object value)
        {
            _values[key] = value;
        }

        public void Remove(string key)
        {
            _values.Remove(key);
        }
    }

    /// <summary>
    /// 数据上下文管理
    /// </summary>
    public static class DataContextManager
    {
        [ThreadStatic]
        private static SessionContext _sessionContext;

        [ThreadStatic]
        private static RequestContext _requestContext;

        public static SessionContext SessionContext
        {
            get { return _sessionContext; }
            set { _sessionContext = value; }
        }

        public static RequestContext RequestContext
        {
            get { return _requestContext ?? (_requestContext = new RequestContext()); }
        }
    }
}

namespace VALRELIO.Runtime.Common.Cache
{
    /// <summary>
    /// 缓存
    /// </summary>
    public interface ICache
    {
        object TryGet(string key);

        void Set(string key, object value);

        bool Contains(string key);
    }

    /// <summary>
    /// 缓存工厂：每个名称一个缓存
    /// </summary>
    public static class CacheFactory
    {
        private static readonly ConcurrentDictionary<string, ICache> _caches = new ConcurrentDictionary<string, ICache>();

        public static ICache GetInstance(string name)
        {
            return _caches.GetOrAdd(name, n => new DictionaryCache());
        }

        private class DictionaryCache : ICache
        {
            private readonly ConcurrentDictionary<string, object> _items = new ConcurrentDictionary<string, object>();

            public object TryGet(string key)
            {
                object value;
                return _items.TryGetValue(key, out value) ? value : null;
            }

            public void Set(string key, object value)
            {
                _items[key] = value;
            }

            public bool Contains(string key)
            {
                return _items.ContainsKey(key);
            }
        }
    }
}

namespace VALRELIO.Runtime.Common.Logging
{
    public enum LogLevel
    {
        Trace,
        Debug,
        DEBUG = Debug,
        Info,
        INFO = Info,
        Error,
        FATAL
    }

    /// <summary>
    /// 延迟格式化的日志消息
    /// </summary>
    public delegate void LogMessage(string format, params object[] args);

    /// <summary>
    /// 日志
    /// </summary>
    public interface IGTPLog
    {
        void WriteTraceLog(LogLevel level, string message);

        void WriteExceptionLog(Exception e);

        long BeginWriteTraceLog(LogLevel level, string message);

        long BeginWriteTraceLog(LogLevel level, Action<LogMessage> message);

        void EndWriteTraceLog(long id, LogLevel level, string message);

        void EndWriteTraceLog(long id, LogLevel level, Action<LogMessage> message);
    }

    /// <summary>
    /// 日志管理：写入 System.Diagnostics.Trace
    /// </summary>
    public static class VALRELIOLogManager
    {
        public static IGTPLog GetLogger<T>()
        {
            return GetLogger(typeof(T));
        }

        public static IGTPLog GetLogger(Type type)
        {
            return new TraceLog(type.Name);
        }

        private class TraceLog : IGTPLog
        {
            private static long _lastId;
            private static readonly ConcurrentDictionary<long, Stopwatch> _started = new ConcurrentDictionary<long, Stopwatch>();
            private readonly string _name;

            public TraceLog(string name)
            {
                _name = name;
            }

            public void WriteTraceLog(LogLevel level, string message)
            {
                Trace.WriteLine(string.Format("[{0}] {1}: {2}", level, _name, message));
            }

            public void WriteExceptionLog(Exception e)
            {
                WriteTraceLog(LogLevel.Error, e.ToString());
            }

            public long BeginWriteTraceLog(LogLevel level, string message)
            {
                long id = Interlocked.Increment(ref _lastId);
                _started[id] = Stopwatch.StartNew();
                WriteTraceLog(level, "#" + id + " " + message);
                return id;
            }

            public long BeginWriteTraceLog(LogLevel level, Action<LogMessage> message)
            {
                return BeginWriteTraceLog(level, Format(message));
            }

            public void EndWriteTraceLog(long id, LogLevel level, string message)
            {
                Stopwatch watch;
                _started.TryRemove(id, out watch);
                WriteTraceLog(level, "#" + id + " " + message + " (" + (watch == null ? 0 : watch.ElapsedMilliseconds) + " ms)");
            }

            public void EndWriteTraceLog(long id, LogLevel level, Action<LogMessage> message)
            {
                EndWriteTraceLog(id, level, Format(message));
            }

            private static string Format(Action<LogMessage> message)
            {
                string text = null;
                message((format, args) => text = string.Format(format, args));
                return text;
            }
        }
    }
}
