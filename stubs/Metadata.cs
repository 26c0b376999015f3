// 替身（stand-in）：VALRELIO 平台的元数据部分（VALRELIO.Runtime.Metadata.*）：实体、查询实体、业务表单与授权项，及其元数据引擎。
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using VALRELIO.Runtime.Common;
using VALRELIO.Runtime.Metadata.Engine;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Metadata.Model.BizComponent;
using VALRELIO.Runtime.Metadata.Model.BizService;
using VALRELIO.Runtime.Metadata.Model.Entity;
using VALRELIO.Runtime.Metadata.Model.OperationModel;

namespace VALRELIO.Runtime.Metadata.Model
{
    public enum RootObjectType
    {
        Entity,
        QueryEntity,
        BizForm
    }

    public enum AuthItemLabel
    {
        None,
        Query,
        Edit
    }

    public enum BasicDataType
    {
        LiteralType,
        IntType,
        LongType,
        DecimalType,
        BooleanType,
        DateTimeType,
        GUIDType,
        StringType,
        EnumType,
        EntityType
    }

    /// <summary>
    /// 元数据对象，知道自己的父对象
    /// </summary>
    public interface IMetadataObject
    {
        IMetadataObject Parent { get; }
    }

    /// <summary>
    /// 根元数据对象，按全名登记在元数据引擎中
    /// </summary>
    public interface IRootMetadataObject : IMetadataObject
    {
        string FullName { get; }

        ExtData ExtData { get; }

        RootObjectType ObjectType { get; }
    }

    public abstract class MetadataObject : IMetadataObject
    {
        public IMetadataObject Parent { get; internal set; }
    }

    public abstract class RootMetadataObject : MetadataObject, IRootMetadataObject
    {
        private readonly ExtData _extData = new ExtData();

        protected RootMetadataObject(string fullName)
        {
            FullName = fullName;
        }

        public string FullName { get; private set; }

        public ExtData ExtData
        {
            get { return _extData; }
        }

        public abstract RootObjectType ObjectType { get; }
    }

    /// <summary>
    /// 扩展数据
    /// </summary>
    public class ExtData : Dictionary<string, string>
    {
        public string GetValue(string key)
        {
            string value;
            return TryGetValue(key, out value) ? value : null;
        }
    }

    /// <summary>
    /// 元数据对象的子对象列表，加入的对象以列表的所有者为父对象
    /// </summary>
    public class MetadataList<T> : Collection<T>
    {
        private readonly MetadataObject _owner;

        public MetadataList(MetadataObject owner)
        {
            _owner = owner;
        }

        protected override void InsertItem(int index, T item)
        {
            var child = item as MetadataObject;
            if (child != null)
            {
                child.Parent = _owner;
            }
            base.InsertItem(index, item);
        }
    }

    /// <summary>
    /// 数据类型
    /// </summary>
    public class DataType
    {
        public BasicDataType BasicType { get; set; }

        /// <summary>
        /// 枚举的 CLR 类型全名，或关联实体的全名
        /// </summary>
        public string FullTypeName { get; set; }

        public bool IsCollection { get; set; }

        public Type BasicRuntimeType
        {
            get
            {
                switch (BasicType)
                {
                    case BasicDataType.IntType: return typeof(int);
                    case BasicDataType.LongType: return typeof(long);
                    case BasicDataType.DecimalType: return typeof(decimal);
                    case BasicDataType.BooleanType: return typeof(bool);
                    case BasicDataType.DateTimeType: return typeof(DateTime);
                    case BasicDataType.GUIDType: return typeof(Guid);
                    case BasicDataType.LiteralType:
                    case BasicDataType.StringType: return typeof(string);
                    default: return null;
                }
            }
        }
    }
}

namespace VALRELIO.Runtime.Metadata.Model.Condition
{
    public enum GroupFilterType
    {
        AND,
        OR
    }
}

namespace VALRELIO.Runtime.Metadata.Model.Entity
{
    public interface IPropertyInfo
    {
        string Name { get; }

        DataType DataType { get; }
    }

    public interface IColumnMappingPropertyDescriptor
    {
        DataType DataType { get; }
    }

    public interface IPersistentPropertyInfo : IPropertyInfo, IColumnMappingPropertyDescriptor
    {
        string ColumnName { get; }
    }

    public interface ILinkPropertyInfo : IPropertyInfo, IColumnMappingPropertyDescriptor
    {
        /// <summary>
        /// 外键列名
        /// </summary>
        string ColumnName { get; }

        IPersistentEntityInfo OppositeEntity { get; }
    }

    public interface IEntityInfo : IRootMetadataObject
    {
        EntityKeyInfo EntityKey { get; }

        /// <summary>
        /// 按名称取属性，没有则为 null
        /// </summary>
        IPropertyInfo this[string propertyName] { get; }
    }

    public interface IPersistentEntityInfo : IEntityInfo
    {
        TableInfo Table { get; }

        IEnumerable<IPropertyInfo> GetAllProperties();

        IEnumerable<ILinkPropertyInfo> GetAllLinkProperties();
    }

    public class EntityKeyInfo
    {
        public string PropertyName { get; set; }
    }

    public class TableInfo
    {
        public string DbTableName { get; set; }
    }

    public abstract class PropertyInfo : MetadataObject, IPropertyInfo
    {
        protected PropertyInfo(string name, string columnName, DataType dataType)
        {
            Name = name;
            ColumnName = columnName;
            DataType = dataType;
        }

        public string Name { get; private set; }

        public string ColumnName { get; private set; }

        public DataType DataType { get; private set; }
    }

    /// <summary>
    /// 持久化属性
    /// </summary>
    public class PersistentPropertyInfo : PropertyInfo, IPersistentPropertyInfo
    {
        public PersistentPropertyInfo(string name, string columnName, BasicDataType basicType, string fullTypeName = null)
            : base(name, columnName, new DataType { BasicType = basicType, FullTypeName = fullTypeName })
        {
        }
    }

    /// <summary>
    /// 关联属性：外键列指向关联实体的主键
    /// </summary>
    public class LinkPropertyInfo : PropertyInfo, ILinkPropertyInfo
    {
        public LinkPropertyInfo(string name, string columnName, string oppositeEntityName)
            : base(name, columnName, new DataType { BasicType = BasicDataType.EntityType, FullTypeName = oppositeEntityName })
        {
        }

        public IPersistentEntityInfo OppositeEntity
        {
            get { return MetadataEngineFactory.Engine.GetObject<IPersistentEntityInfo>(DataType.FullTypeName); }
        }
    }

    /// <summary>
    /// 持久化实体
    /// </summary>
    public class PersistentEntityInfo : RootMetadataObject, IPersistentEntityInfo
    {
        private readonly MetadataList<IPropertyInfo> _properties;

        public PersistentEntityInfo(string fullName, string dbTableName, string keyPropertyName)
            : base(fullName)
        {
            Table = new TableInfo { DbTableName = dbTableName };
            EntityKey = new EntityKeyInfo { PropertyName = keyPropertyName };
            _properties = new MetadataList<IPropertyInfo>(this);
        }

        public override RootObjectType ObjectType
        {
            get { return RootObjectType.Entity; }
        }

        public TableInfo Table { get; private set; }

        public EntityKeyInfo EntityKey { get; private set; }

        public MetadataList<IPropertyInfo> Properties
        {
            get { return _properties; }
        }

        public IPropertyInfo this[string propertyName]
        {
            get { return _properties.FirstOrDefault(p => p.Name == propertyName); }
        }

        public IEnumerable<IPropertyInfo> GetAllProperties()
        {
            return _properties;
        }

        public IEnumerable<ILinkPropertyInfo> GetAllLinkProperties()
        {
            return _properties.OfType<ILinkPropertyInfo>();
        }
    }
}

namespace VALRELIO.Runtime.Metadata.Model.Query
{
    public interface IJoinInfo
    {
        /// <summary>
        /// 关联属性路径
        /// </summary>
        string RelationPath { get; }

        string JoinAlias { get; }

        IEntityInfo Entity { get; }

        MetadataList<IJoinInfo> SubJoins { get; }
    }

    public interface IQueryEntityInfo : IEntityInfo
    {
        IEntityInfo Entity { get; }

        string EntityAlias { get; }

        MetadataList<IJoinInfo> Joins { get; }
    }

    public class JoinInfo : MetadataObject, IJoinInfo
    {
        public JoinInfo(string relationPath, string joinAlias, IEntityInfo entity)
        {
            RelationPath = relationPath;
            JoinAlias = joinAlias;
            Entity = entity;
            SubJoins = new MetadataList<IJoinInfo>(this);
        }

        public string RelationPath { get; private set; }

        public string JoinAlias { get; private set; }

        public IEntityInfo Entity { get; private set; }

        public MetadataList<IJoinInfo> SubJoins { get; private set; }
    }

    /// <summary>
    /// 查询实体：基于一个实体，带别名与关联
    /// </summary>
    public class QueryEntityInfo : RootMetadataObject, IQueryEntityInfo
    {
        public QueryEntityInfo(string fullName, IEntityInfo entity, string entityAlias)
            : base(fullName)
        {
            Entity = entity;
            EntityAlias = entityAlias;
            Joins = new MetadataList<IJoinInfo>(this);
        }

        public override RootObjectType ObjectType
        {
            get { return RootObjectType.QueryEntity; }
        }

        public IEntityInfo Entity { get; private set; }

        public string EntityAlias { get; private set; }

        public MetadataList<IJoinInfo> Joins { get; private set; }

        public EntityKeyInfo EntityKey
        {
            get { return Entity.EntityKey; }
        }

        public IPropertyInfo this[string propertyName]
        {
            get { return Entity[propertyName]; }
        }
    }
}

namespace VALRELIO.Runtime.Metadata.Model.OperationModel
{
    public enum AuthBindingType
    {
        ComponentAccess,
        EnabledOperation,
        VisibleOperation,
        Extension
    }
}

namespace VALRELIO.Runtime.Metadata.Model.BizService
{
    /// <summary>
    /// 授权项的绑定
    /// </summary>
    public interface IAuthBindingInfo
    {
        AuthBindingType BindingType { get; }

        string MetadataObjectName { get; }

        string PageAction { get; }

        string PageState { get; }

        string ServiceOperation { get; }
    }

    public class AuthBindingInfo : MetadataObject, IAuthBindingInfo
    {
        public AuthBindingType BindingType { get; set; }

        public string MetadataObjectName { get; set; }

        public string PageAction { get; set; }

        public string PageState { get; set; }

        public string ServiceOperation { get; set; }
    }
}

namespace VALRELIO.Runtime.Metadata.Model.BizComponent
{
    public interface IBizAuthItemInfo : IMetadataObject
    {
        string Name { get; }

        string Alias { get; }

        AuthItemLabel Label { get; }

        MetadataList<IAuthBindingInfo> Bindings { get; }
    }

    public interface IBizComponentInfo : IRootMetadataObject
    {
        string Alias { get; }

        MetadataList<IBizAuthItemInfo> AuthItems { get; }
    }

    /// <summary>
    /// 授权项
    /// </summary>
    public class BizAuthItemInfo : MetadataObject, IBizAuthItemInfo
    {
        public BizAuthItemInfo(string name, string alias, AuthItemLabel label)
        {
            Name = name;
            Alias = alias ?? "";
            Label = label;
            Bindings = new MetadataList<IAuthBindingInfo>(this);
        }

        public string Name { get; private set; }

        public string Alias { get; private set; }

        public AuthItemLabel Label { get; private set; }

        public MetadataList<IAuthBindingInfo> Bindings { get; private set; }
    }

    /// <summary>
    /// 业务组件
    /// </summary>
    public class BizComponentInfo : RootMetadataObject, IBizComponentInfo
    {
        public BizComponentInfo(string fullName, string alias)
            : base(fullName)
        {
            Alias = alias ?? "";
            AuthItems = new MetadataList<IBizAuthItemInfo>(this);
        }

        public override RootObjectType ObjectType
        {
            get { return RootObjectType.BizForm; }
        }

        public string Alias { get; private set; }

        public MetadataList<IBizAuthItemInfo> AuthItems { get; private set; }
    }
}

namespace VALRELIO.Runtime.Metadata.Model.BizForm
{
    public interface IBizFormInfo : IBizComponentInfo
    {
    }

    /// <summary>
    /// 业务表单
    /// </summary>
    public class BizFormInfo : BizComponentInfo, IBizFormInfo
    {
        public BizFormInfo(string fullName, string alias)
            : base(fullName, alias)
        {
        }
    }
}

namespace VALRELIO.Runtime.Metadata.Engine
{
    public delegate void MetadataVisitor(IRootMetadataObject rootObject, ref bool cancel);

    /// <summary>
    /// 元数据引擎：按全名保存登记的根对象
    /// </summary>
    public interface IMetadataEngine
    {
        void Register(IRootMetadataObject rootObject);

        IRootMetadataObject GetObject(string fullName);

        T GetObject<T>(string fullName);

        void VisitObjects(MetadataVisitor visitor, RootObjectType objectType);
    }

    public static class MetadataEngineFactory
    {
        private static readonly IMetadataEngine _engine = new MetadataEngine();

        public static IMetadataEngine Engine
        {
            get { return _engine; }
        }

        private class MetadataEngine : IMetadataEngine
        {
            private readonly ConcurrentDictionary<string, IRootMetadataObject> _objects = new ConcurrentDictionary<string, IRootMetadataObject>();

            public void Register(IRootMetadataObject rootObject)
            {
                _objects[rootObject.FullName] = rootObject;
            }

            public IRootMetadataObject GetObject(string fullName)
            {
                IRootMetadataObject rootObject;
                if (fullName == null || !_objects.TryGetValue(fullName, out rootObject))
                {
                    throw new VALRELIOMetadataException("000001$METADATA_NOT_FOUND", fullName);
                }
                return rootObject;
            }

            public T GetObject<T>(string fullName)
            {
                return (T)GetObject(fullName);
            }

            public void VisitObjects(MetadataVisitor visitor, RootObjectType objectType)
            {
                bool cancel = false;
                foreach (var rootObject in _objects.Values.Where(o => o.ObjectType == objectType))
                {
                    visitor(rootObject, ref cancel);
                    if (cancel)
                    {
                        break;
                    }
                }
            }
        }
    }

    public class MetadataHelper
    {
        private static readonly MetadataHelper _instance = new MetadataHelper();

        public static MetadataHelper Instance
        {
            get { return _instance; }
        }

        public IEntityInfo GetEntityInfo(string fullName)
        {
            return MetadataEngineFactory.Engine.GetObject<IEntityInfo>(fullName);
        }
    }

    /// <summary>
    /// 元数据异常
    /// </summary>
    public class VALRELIOMetadataException : VALRELIOException
    {
        public VALRELIOMetadataException(string errorCode, params object[] parameters)
            : base(errorCode, parameters)
        {
        }

        protected override string ErrorCodePrefix
        {
            get { return "MD"; }
        }
    }
}

namespace VALRELIO.Runtime.Metadata.Engine.DynamicBizComponent
{
    public delegate void PublishDelegate(IBizComponentInfo bizComponent);

    /// <summary>
    /// 动态业务组件管理：发布后登记并通知
    /// </summary>
    public static class DynamicBizComponentManager
    {
        public static event PublishDelegate PublishEvent;

        public static void Publish(IBizComponentInfo bizComponent)
        {
            MetadataEngineFactory.Engine.Register(bizComponent);
            var handler = PublishEvent;
            if (handler != null)
            {
                handler(bizComponent);
            }
        }
    }
}

namespace VALRELIO.Runtime.Metadata.Utils
{
    public static class MetadataUtils
    {
        /// <summary>
        /// 沿父对象向上找到指定类型的对象
        /// </summary>
        public static T GetParent<T>(IMetadataObject metadataObject) where T : class
        {
            for (var current = metadataObject.Parent; current != null; current = current.Parent)
            {
                if (current is T)
                {
                    return (T)current;
                }
            }
            return null;
        }
    }
}
