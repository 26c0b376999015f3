/*
 * Keeps a per-thread stack of scopes, each caching permission check data by metadata name.
 * Creating a scope saves the previous one, raises the thread's nesting level and makes the new
 * scope Current; Dispose restores the previous one. Scopes must be disposed in reverse order of
 * creation on the thread that made them, since the nesting check reads that thread's level.
 */
using System;
using System.Collections.Specialized;

using VALRELIO.Auth.Permission.Impl;
using VALRELIO.Runtime.Common.Logging;

namespace VALRELIO.Auth.Permission
{
    /// <summary>
    /// 权限数据过滤检查服务上下文
    /// </summary>
    internal class PermissionCheckDataScope : IDisposable
    {
        private static IGTPLog logger = VALRELIOLogManager.GetLogger<PermissionCheckDataScope>();

        /// <summary>
        /// Dictionary key wrapping a metadata name; keys are equal when their names are equal, and
        /// a null name hashes as 0 through HashCodeUtility, so the hash is 29 times the name's
        /// hash.
        /// </summary>
        private class PermissionDataKey
        {
            public string MetadataName { get; set; }

            public override int GetHashCode()
            {
                int hashcode = 29;
                hashcode *= HashCodeUtility.GetHashCode(this.MetadataName);
                return hashcode;
            }

            public override bool Equals(object obj)
            {
                return obj != null && obj is PermissionDataKey && ((PermissionDataKey)obj).MetadataName == this.MetadataName;
            }

        }

        /// <summary>
        /// 当前线程上下文
        /// </summary>
        [ThreadStatic]
        private static PermissionCheckDataScope _current = null;

        /// <summary>
        /// 当前嵌套级别
        /// </summary>
        [ThreadStatic]
        private static int _recursiveLevel = 0;



        /// <summary>
        /// 用于管理上下文之间的调用的嵌套级别
        /// </summary>
        private PermissionCheckDataScope _preContextScope;

        /// <summary>
        /// 进入上下文时的日志ID
        /// </summary>
        private long _beginLogId = 0;
        /// <summary>
        /// 当前级别
        /// </summary>
        private int _currentLevel = 0;

        /// <summary>
        /// 释放标志
        /// </summary>
        private bool _disposed = false;

        private HybridDictionary _permissionDataMapping;


        /// <summary>
        /// 构造函数。
        /// </summary>
        public PermissionCheckDataScope()
        {
            //保留前一个上下文
            _preContextScope = _current;

            // The new scope sits one level above the enclosing scope; the level is kept so Dispose
            // can tell whether an inner scope is still open.
            _currentLevel = ++_recursiveLevel;

            _current = this;

            this._permissionDataMapping = new HybridDictionary();

            this._beginLogId = logger.BeginWriteTraceLog(LogLevel.Info, (m) => {
                m("进入新的权限数据上下文范围，当前嵌套层级为:{0} ", _currentLevel);
            });
        }

        /// <summary>
        /// 当前上下文。静态属性。
        /// </summary>
        public static PermissionCheckDataScope Current
        {
            get
            {
                return _current;
            }
        }

        /// <summary>
        /// 退出上下文。
        /// </summary>
        public void Dispose()
        {
            // A second Dispose does nothing.
            if (!this._disposed)
            {
                //如果退出时发现嵌套级别和进入时的级别不一致，则抛出异常
                if (_recursiveLevel != _currentLevel)
                {
                    //诊断日志
                    logger.WriteTraceLog(LogLevel.Error, "权限数据上下文作用域没有按照后进先出的方式退出");
                    // Throws before changing any state, so this scope stays current and
                    // undisposed; this happens when a scope created later on the thread was not
                    // disposed first.
                    throw new InvalidOperationException("权限数据上下文作用域没有按照后进先出的方式退出");
                }

                _recursiveLevel--;
                _current = _preContextScope;

                this._disposed = true;
                logger.EndWriteTraceLog(this._beginLogId, LogLevel.Info, (m) => {
                    m("退出新的权限数据上下文范围，当前嵌套层级为:{0} ", _currentLevel);
                });
            }
        }

        internal PermissionCheckData GetData(string metadataName)
        {
            PermissionDataKey key = new PermissionDataKey() { MetadataName = metadataName };
            // Returns null when nothing was stored for the name in this scope; enclosing scopes
            // are not consulted.
            return (PermissionCheckData)this._permissionDataMapping[key];
        }

        internal void SetData(string metadataName, PermissionCheckData data)
        {
            if (string.IsNullOrEmpty(metadataName) || data == null)
            {
                throw new NullReferenceException();
            }

            PermissionDataKey key = new PermissionDataKey() { MetadataName = metadataName };
            // Add throws on a second entry for the same name instead of overwriting it.
            this._permissionDataMapping.Add(key, data);
        }
    }
}
