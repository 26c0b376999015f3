// 替身（stand-in）：VALRELIO 平台的查询部分（VALRELIO.Runtime.Biz.Query、VALRELIO.Runtime.EntityService.Conditions）：过滤条件、查询条件及其 SQL。
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using VALRELIO.Runtime.EntityService.Conditions;
using VALRELIO.Runtime.EntityService.Query;
using VALRELIO.Runtime.Metadata.Model.Entity;

namespace VALRELIO.Runtime.Biz.Query
{
    public enum OperatorType
    {
        Equal,
        NotEqual,
        GreaterThan,
        GreaterThanEqual,
        LessThan,
        LessThanEqual,
        In,
        NotIn,
        Extend
    }

    /// <summary>
    /// 过滤条件：(属性路径, 操作符, 值) 的叶子以 AND、OR 组成的树
    /// </summary>
    public class Filter
    {
        internal static readonly Filter False = new Filter(null, OperatorType.Equal, null);

        private readonly string _path;
        private readonly OperatorType _op;
        private readonly object _value;
        private readonly bool _isOr;
        private readonly Filter[] _items;

        private Filter(string path, OperatorType op, object value)
        {
            _path = path;
            _op = op;
            _value = value;
        }

        private Filter(bool isOr, Filter[] items)
        {
            _isOr = isOr;
            _items = items;
        }

        public static Filter New(string propertyPath, OperatorType op, object value)
        {
            return new Filter(propertyPath, op, value);
        }

        public static Filter Equal(string propertyPath, object value)
        {
            return New(propertyPath, OperatorType.Equal, value);
        }

        /// <summary>
        /// AND 组合，null 一侧视为不存在
        /// </summary>
        public static Filter operator &(Filter left, Filter right)
        {
            return Join(false, left, right);
        }

        /// <summary>
        /// OR 组合，null 一侧视为不存在
        /// </summary>
        public static Filter operator |(Filter left, Filter right)
        {
            return Join(true, left, right);
        }

        private static Filter Join(bool isOr, Filter left, Filter right)
        {
            if (left == null || right == null)
            {
                return left ?? right;
            }
            return new Filter(isOr, new[] { left, right });
        }

        public Condition ToCondition()
        {
            return new Condition(this);
        }

        internal IEnumerable<string> PropertyPaths
        {
            get
            {
                if (_items != null)
                {
                    return _items.SelectMany(i => i.PropertyPaths);
                }
                return _path == null ? new string[0] : new[] { _path };
            }
        }

        internal Filter MapPaths(Func<string, string> map)
        {
            if (_items != null)
            {
                return new Filter(_isOr, _items.Select(i => i.MapPaths(map)).ToArray());
            }
            return _path == null ? this : new Filter(map(_path), _op, _value);
        }

        /// <summary>
        /// 按给定的列与值的写法输出条件
        /// </summary>
        internal string Render(Func<string, string> column, Func<object, string> value)
        {
            if (_items != null)
            {
                return string.Join(_isOr ? " OR " : " AND ", _items.Select(i =>
                    i._items != null && i._isOr != _isOr ? "(" + i.Render(column, value) + ")" : i.Render(column, value)));
            }
            if (_path == null)
            {
                return "1 = 0";
            }
            switch (_op)
            {
                case OperatorType.In:
                case OperatorType.NotIn:
                    string list = string.Join(", ", ((IEnumerable)_value).Cast<object>().Select(value));
                    return column(_path) + (_op == OperatorType.In ? " IN (" : " NOT IN (") + list + ")";
                case OperatorType.Equal: return column(_path) + " = " + value(_value);
                case OperatorType.NotEqual: return column(_path) + " <> " + value(_value);
                case OperatorType.GreaterThan: return column(_path) + " > " + value(_value);
                case OperatorType.GreaterThanEqual: return column(_path) + " >= " + value(_value);
                case OperatorType.LessThan: return column(_path) + " < " + value(_value);
                case OperatorType.LessThanEqual: return column(_path) + " <= " + value(_value);
                default: throw new NotSupportedException("不支持的操作符：" + _op);
            }
        }

        public override string ToString()
        {
            return Render(p => p, Literal);
        }

        private static string Literal(object value)
        {
            if (value == null)
            {
                return "NULL";
            }
            if (value is DateTime)
            {
                return "'" + ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";
            }
            if (value is string || value is Guid)
            {
                return "'" + value + "'";
            }
            return value is bool ? value.ToString().ToLowerInvariant() : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// 部分过滤条件：ToFilter(前缀) 为每个属性路径加上前缀
    /// </summary>
    public class PartialFilter
    {
        private readonly Filter _filter;

        public PartialFilter(Filter filter)
        {
            _filter = filter;
        }

        public PartialFilter(PartialFilter other)
            : this(other._filter)
        {
        }

        public string[] PropertyNames
        {
            get { return _filter.PropertyPaths.Distinct().ToArray(); }
        }

        public Filter ToFilter()
        {
            return _filter;
        }

        public Filter ToFilter(string prefix)
        {
            return string.IsNullOrEmpty(prefix) ? _filter : _filter.MapPaths(p => prefix + "." + p);
        }
    }

    /// <summary>
    /// 可附加条件与关联代码段的查询条件
    /// </summary>
    public interface IExtendConditionInfo
    {
        Condition Condition { get; set; }

        string JoinSneppet { get; set; }
    }

    /// <summary>
    /// 查询条件
    /// </summary>
    public class Criteria : IExtendConditionInfo
    {
        private Filter _filter;

        public Condition Condition { get; set; }

        public string JoinSneppet { get; set; }

        public void SetFilter(Filter filter)
        {
            _filter = filter;
        }

        public IQuery ToQuery(IEntityInfo entityInfo, bool distinct, string dataSourceName)
        {
            return new EntityQuery(entityInfo, _filter, Condition, JoinSneppet, distinct);
        }
    }

    /// <summary>
    /// 主键查询条件
    /// </summary>
    public class KeyCriteria : IExtendConditionInfo
    {
        private object _key;

        public Condition Condition { get; set; }

        public string JoinSneppet { get; set; }

        public static KeyCriteria FromValue(object key)
        {
            return new KeyCriteria { _key = key };
        }

        public IQuery ToQuery(IEntityInfo entityInfo, string dataSourceName)
        {
            return new EntityQuery(entityInfo, Filter.Equal(entityInfo.EntityKey.PropertyName, _key), Condition, JoinSneppet, false);
        }
    }

    /// <summary>
    /// 持久化实体表上的 SQL 查询：值作为参数，带点的属性路径关联到对应的表
    /// </summary>
    internal class EntityQuery : IEntityQuery
    {
        private static long _lastParameter;
        private readonly IPersistentEntityInfo _entityInfo;
        private readonly Dictionary<string, string> _joinAliases = new Dictionary<string, string>();
        private readonly StringBuilder _joins = new StringBuilder();
        private readonly Dictionary<string, object> _parameters = new Dictionary<string, object>();

        internal EntityQuery(IEntityInfo entityInfo, Filter filter, Condition condition, string joinSnippet, bool distinct)
        {
            _entityInfo = (IPersistentEntityInfo)entityInfo;
            Filter where = filter & (condition == null ? null : condition.Filter);
            string whereText = where == null ? "1 = 1" : where.Render(Column, Parameter);
            Sql = "SELECT " + (distinct ? "DISTINCT " : "") + "t.* FROM " + _entityInfo.Table.DbTableName + " AS t " + joinSnippet + _joins + " WHERE " + whereText;
        }

        public string Sql { get; private set; }

        public IDictionary<string, object> Parameters
        {
            get { return _parameters; }
        }

        private string Parameter(object value)
        {
            string name = "@p" + Interlocked.Increment(ref _lastParameter);
            _parameters.Add(name, value);
            return name;
        }

        private string Column(string propertyPath)
        {
            string alias = "t";
            IPersistentEntityInfo entityInfo = _entityInfo;
            string[] sections = propertyPath.Split('.');
            for (int i = 0; ; i++)
            {
                IPropertyInfo property = entityInfo[sections[i]];
                if (property == null)
                {
                    return propertyPath; //已是“别名.列名”
                }
                var link = property as ILinkPropertyInfo;
                if (i == sections.Length - 1)
                {
                    return alias + "." + (link != null ? link.ColumnName : ((IPersistentPropertyInfo)property).ColumnName);
                }
                IPersistentEntityInfo opposite = link.OppositeEntity;
                string path = string.Join(".", sections, 0, i + 1);
                string joinAlias;
                if (!_joinAliases.TryGetValue(path, out joinAlias))
                {
                    joinAlias = "j" + _joinAliases.Count;
                    _joinAliases.Add(path, joinAlias);
                    var key = (IPersistentPropertyInfo)opposite[opposite.EntityKey.PropertyName];
                    _joins.AppendFormat(" LEFT JOIN {0} AS {1} ON {1}.{2} = {3}.{4}", opposite.Table.DbTableName, joinAlias, key.ColumnName, alias, link.ColumnName);
                }
                alias = joinAlias;
                entityInfo = opposite;
            }
        }
    }
}

namespace VALRELIO.Runtime.Biz.Business
{
    /// <summary>
    /// 占位：src/ 引用了该命名空间，但未使用其中的成员
    /// </summary>
    internal static class NamespaceMarker
    {
    }
}

namespace VALRELIO.Runtime.EntityService.Conditions
{
    /// <summary>
    /// 查询条件表达式
    /// </summary>
    public class Condition
    {
        internal Condition(VALRELIO.Runtime.Biz.Query.Filter filter)
        {
            Filter = filter;
        }

        internal VALRELIO.Runtime.Biz.Query.Filter Filter { get; private set; }

        public static Condition Equal(string propertyPath, object value)
        {
            return new Condition(VALRELIO.Runtime.Biz.Query.Filter.Equal(propertyPath, value));
        }

        /// <summary>
        /// 恒假的条件
        /// </summary>
        public static Condition AlwaysFalse()
        {
            return new Condition(VALRELIO.Runtime.Biz.Query.Filter.False);
        }

        public override string ToString()
        {
            return Filter.ToString();
        }
    }
}

namespace VALRELIO.Runtime.EntityService.Conditions.Uitls
{
    public static class ConditionUtils
    {
        /// <summary>
        /// 把映射中有的属性路径换成“别名.列名”
        /// </summary>
        public static Condition ConvertToQueryCondition(Condition condition, IDictionary<string, string> propertyPathAliasMap)
        {
            return new Condition(condition.Filter.MapPaths(p =>
            {
                string column;
                return propertyPathAliasMap.TryGetValue(p, out column) ? column : p;
            }));
        }
    }
}
