// 替身（stand-in）：VALRELIO 平台的数据对象部分（VALRELIO.Runtime.DataObject.*）：实体、主键、枚举。
using System;
using System.Collections.Generic;
using System.Linq;
using VALRELIO.Runtime.Common;
using VALRELIO.Runtime.Metadata.Engine;
using VALRELIO.Runtime.Metadata.Model.Entity;

namespace VALRELIO.Runtime.DataObject
{
    /// <summary>
    /// 数据异常
    /// </summary>
    public class VALRELIODataException : VALRELIOException
    {
        public VALRELIODataException(string errorCode, params object[] parameters)
            : base(errorCode, parameters)
        {
        }

        protected override string ErrorCodePrefix
        {
            get { return "DATA"; }
        }
    }
}

namespace VALRELIO.Runtime.DataObject.Domain
{
    /// <summary>
    /// 占位：src/ 引用了该命名空间，但未使用其中的成员
    /// </summary>
    internal static class NamespaceMarker
    {
    }
}

namespace VALRELIO.Runtime.DataObject.Entities
{
    /// <summary>
    /// 占位：src/ 引用了该命名空间，但未使用其中的成员
    /// </summary>
    internal static class NamespaceMarker
    {
    }
}

namespace VALRELIO.Runtime.DataObject.Enums
{
    public static class EnumFactory
    {
        /// <summary>
        /// 按全名找到 CLR 枚举并解析值
        /// </summary>
        public static object ValueOf(string enumTypeName, string value)
        {
            Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(enumTypeName)).FirstOrDefault(t => t != null && t.IsEnum);
            if (type == null)
            {
                throw new VALRELIODataException("000002$ENUM_NOT_FOUND", enumTypeName);
            }
            return Enum.Parse(type, value.Trim());
        }
    }
}

namespace VALRELIO.Runtime.DataObject.Entity
{
    public enum EntityState
    {
        Modified,
        CreateNew,
        Deleted
    }

    public interface IBaseEntity
    {
    }

    public interface IEntityKey
    {
        string EntityName { get; }

        object Value { get; }
    }

    public interface IEntity : IBaseEntity
    {
        object this[string propertyName] { get; set; }

        string GetTypeName();

        IEntityKey GetEntityKey();
    }

    /// <summary>
    /// 实体主键
    /// </summary>
    public abstract class AbstractKey : IEntityKey
    {
        public string EntityName { get; protected set; }

        public object Value { get; protected set; }

        /// <summary>
        /// 值或类型能否作为主键：string、int、long、Guid
        /// </summary>
        public static bool CheckKeyType(object valueOrType, bool throwOnFailure)
        {
            Type type = valueOrType as Type ?? (valueOrType == null ? null : valueOrType.GetType());
            return type == typeof(string) || type == typeof(int) || type == typeof(long) || type == typeof(Guid);
        }
    }

    public class ChangeSummary
    {
        private readonly List<string> _changedProperties = new List<string>();

        public IEnumerable<string> ChangedProperties
        {
            get { return _changedProperties; }
        }

        internal void Add(string propertyName)
        {
            if (!_changedProperties.Contains(propertyName))
            {
                _changedProperties.Add(propertyName);
            }
        }
    }

    /// <summary>
    /// 以字典保存属性值的实体
    /// </summary>
    public class VALRELIOEntity : IEntity
    {
        private readonly string _typeName;
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private readonly ChangeSummary _changeSummary = new ChangeSummary();
        private EntityState _state;

        public VALRELIOEntity(string typeName, EntityState state)
        {
            _typeName = typeName;
            _state = state;
        }

        public object this[string propertyName]
        {
            get
            {
                object value;
                return _values.TryGetValue(propertyName, out value) ? value : null;
            }
            set
            {
                _values[propertyName] = value;
                _changeSummary.Add(propertyName);
            }
        }

        public string GetTypeName()
        {
            return _typeName;
        }

        public EntityState GetEntityState()
        {
            return _state;
        }

        public ChangeSummary GetChangeSummary()
        {
            return _changeSummary;
        }

        public IEntityKey GetEntityKey()
        {
            var entityInfo = MetadataEngineFactory.Engine.GetObject<IEntityInfo>(_typeName);
            return new EntityKey(_typeName, this[entityInfo.EntityKey.PropertyName]);
        }

        private class EntityKey : AbstractKey
        {
            public EntityKey(string entityName, object value)
            {
                EntityName = entityName;
                Value = value;
            }
        }
    }
}
