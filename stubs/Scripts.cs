// 替身（stand-in）：VALRELIO 平台的脚本引擎部分（VALRELIO.Runtime.Scripts），脚本交给 Jint 执行。
using System.Collections.Concurrent;
using System.Collections.Generic;
using Jint;

namespace VALRELIO.Runtime.Scripts
{
    /// <summary>
    /// 脚本上下文：参数作为脚本的全局变量
    /// </summary>
    public interface IScriptContext
    {
        bool AllowClr { get; set; }

        void SetParameter(string name, object value);

        void SetParameters(IDictionary<string, object> parameters);
    }

    public interface IScriptEngine
    {
        /// <summary>
        /// 执行脚本，返回 CLR 值
        /// </summary>
        object Run(IScriptContext context, string script);
    }

    public class ScriptEngineManager
    {
        private static readonly ScriptEngineManager _manager = new ScriptEngineManager();
        private readonly ConcurrentDictionary<string, IScriptEngine> _engines = new ConcurrentDictionary<string, IScriptEngine>();

        public static ScriptEngineManager Manager
        {
            get { return _manager; }
        }

        public IScriptEngine GetScriptEngine(string name, bool create)
        {
            return _engines.GetOrAdd(name, n => new JintScriptEngine());
        }

        public IScriptContext CreateContext()
        {
            return new ScriptContext();
        }

        private class ScriptContext : IScriptContext
        {
            internal readonly Dictionary<string, object> Parameters = new Dictionary<string, object>();

            public bool AllowClr { get; set; }

            public void SetParameter(string name, object value)
            {
                Parameters[name] = value;
            }

            public void SetParameters(IDictionary<string, object> parameters)
            {
                if (parameters != null)
                {
                    foreach (var parameter in parameters)
                    {
                        SetParameter(parameter.Key, parameter.Value);
                    }
                }
            }
        }

        private class JintScriptEngine : IScriptEngine
        {
            public object Run(IScriptContext context, string script)
            {
                var scriptContext = (ScriptContext)context;
                var engine = new Jint.Engine(options =>
                {
                    if (scriptContext != null && scriptContext.AllowClr)
                    {
                        options.AllowClr();
                    }
                });
                if (scriptContext != null)
                {
                    foreach (var parameter in scriptContext.Parameters)
                    {
                        engine.SetValue(parameter.Key, parameter.Value);
                    }
                }
                return engine.Evaluate(script).ToObject();
            }
        }
    }
}
