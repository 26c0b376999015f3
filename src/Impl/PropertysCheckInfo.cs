/*
 * Supports data-permission checks for one entity. The constructor sorts the entity's properties
 * into simple and complex check sets from its change summary and link metadata. The nested
 * translator walks an AuthorizeInfo condition tree and produces two results through
 * PermissionCheckDataBuilder: a Filter, and a script expression. In that expression simple
 * conditions become checkPermission(entity, ...) calls and complex ones become results['key']
 * lookups. CheckPermissionForScript and CompareValue carry out the checkPermission comparison at
 * run time.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using VALRELIO.Auth.Service;
using VALRELIO.Runtime.Biz.Query;
using VALRELIO.Runtime.EntityService.Conditions;
using VALRELIO.Runtime.Metadata.Model.Condition;
using VALRELIO.Runtime.Metadata.Engine;
using VALRELIO.Runtime.Metadata.Model.Entity;
using VALRELIO.Runtime.DataObject.Entity;
using VALRELIO.Runtime.Common;
using VALRELIO.Runtime.Common.Logging;


namespace VALRELIO.Auth.Permission.Impl
{
    public class PropertysCheckInfo
    {
        private List<string> _simpleCheckPropertyNames;
        private List<string> _complexCheckPropertyNames;
        private List<string> _linkPropertyNames;
        private List<string> _changePropertyNames;
        private VALRELIOEntity _value;

        public VALRELIOEntity Value
        {
            get { return _value; }
        }

        /// <summary>
        /// The entity must be non-null; its type name is resolved to persistent-entity metadata.
        /// </summary>
        public PropertysCheckInfo(VALRELIOEntity entity)
        {
            _value = entity;
            IPersistentEntityInfo entityInfo = MetadataEngineFactory.Engine.GetObject<IPersistentEntityInfo>(entity.GetTypeName());

            _changePropertyNames = entity.GetChangeSummary().ChangedProperties.ToList();

            // The complex set starts with every link property and grows below. _linkPropertyNames
            // keeps the same names separately, so it stays limited to links.
            _complexCheckPropertyNames = entityInfo.GetAllLinkProperties().Select(e => e.Name).ToList();

            _linkPropertyNames = entityInfo.GetAllLinkProperties().Select(e => e.Name).ToList();

            _simpleCheckPropertyNames = new List<string>();

            // Each non-link property goes to the simple set if it changed and to the complex set
            // otherwise. Example: link Dept, changed Name, unchanged Code give simple [Name],
            // complex [Dept, Code], link [Dept].
            foreach (IPropertyInfo pi in entityInfo.GetAllProperties())
            {
                if (_complexCheckPropertyNames.Contains(pi.Name))
                {
                    continue;
                }

                if (entity.GetChangeSummary().ChangedProperties.ToList().Contains(pi.Name))
                {
                    _simpleCheckPropertyNames.Add(pi.Name);
                }
                else
                {
                    _complexCheckPropertyNames.Add(pi.Name);
                }
            }

        }

        internal void AddSimpleCheckPropertyName(string propertyName)
        {
            _simpleCheckPropertyNames.Add(propertyName);
        }

        internal void AddComplexPropertyName(string propertyName)
        {
            _complexCheckPropertyNames.Add(propertyName);
        }

        /// <summary>
        /// Each getter returns a new array, so changing it does not affect the internal lists.
        /// </summary>
        public string[] simpleCheckPropertyNames
        {
            get { return _simpleCheckPropertyNames.ToArray(); }
        }

        public string[] complexCheckPropertyNames
        {
            get { return _complexCheckPropertyNames.ToArray(); }
        }

        public string[] LinkPropertyNames
        {
            get { return _linkPropertyNames.ToArray(); }
        }

        public string[] ChangePropertyNames
        {
            get { return _changePropertyNames.ToArray(); }
        }


        /// <summary>
        /// Takes the first path segment of the condition's property path. If that segment is a
        /// changed link property, the linked entity's metadata is returned; otherwise
        /// builder.Entity is returned. For example, "Dept.Code" with Dept changed gives Dept's
        /// metadata, and "Name" gives builder.Entity.
        /// </summary>
        internal IPersistentEntityInfo GetEntityInfo(PermissionCheckDataBuilder builder, string conditionOperator)
        {

            string prop = conditionOperator.IndexOf(".") > 0
                              ? conditionOperator.Substring(0, conditionOperator.IndexOf("."))
                              : conditionOperator;
            if (!_linkPropertyNames.Contains(prop))
            {
                prop = null;
            }
            if (prop != null && _changePropertyNames.Contains(prop))
            {
                return MetadataEngineFactory.Engine.GetObject<IPersistentEntityInfo>(builder.Entity[prop].DataType.FullTypeName);
            }
            else
            {
                return builder.Entity;
            }
        }
    

        /// <summary>
        /// Drops the first path segment. If the final segment is a link, the linked entity's key
        /// property is appended. Examples, with the linked entity's key being Id: "Dept.Manager"
        /// gives "Manager.Id", "Dept" alone gives "Id", and "Dept.Name" gives "Name".
        /// </summary>
        internal static string GetKeyNameByName(IPersistentEntityInfo entityInfo,string propertyPath)
        {
            IPropertyInfo propertyInfo = null;
            string[] propertyPaths = propertyPath.Split('.');
            string prop = propertyPaths[0];
            var index = 0;
            foreach (var item in propertyPaths)
            {
                propertyInfo = entityInfo[item];
                if (propertyInfo is ILinkPropertyInfo)
                {
                    entityInfo = MetadataEngineFactory.Engine.GetObject<IPersistentEntityInfo>(propertyInfo.DataType.FullTypeName);

                    if (index == propertyPaths.Length - 1)
                    {
                        if (propertyPath.IndexOf(".") > 0)
                        {
                            return propertyPath.Replace(prop + ".", "") + "." + entityInfo.EntityKey.PropertyName;
                        }
                        else
                        {
                            return propertyPath.Replace(prop, "") + entityInfo.EntityKey.PropertyName;
                        }
                    }
                }
                index++;
            }

            if (propertyPath.IndexOf(".") > 0)
            {
                return propertyPath.Replace(prop + ".", "");
            }
            else
            {
                return propertyPath.Replace(prop, "");
            }
        }

        


        /// <summary>
        /// 权限条件转换器
        /// </summary>
        internal class PersistentEntityAuthorizeTranslator : AuthorizeTranslator
        {
            private static IGTPLog logger = VALRELIOLogManager.GetLogger<PersistentEntityAuthorizeTranslator>();

            /// <summary>
            /// Returns null when there are no conditions. Otherwise, besides returning the Filter,
            /// it appends the script expression and arguments to the builder.
            /// </summary>
            public Filter Translate(AuthorizeInfo authorizeInfo, PermissionCheckDataBuilder builder,PropertysCheckInfo pcinfo)
            {
                if (authorizeInfo.Conditions == null)
                {
                    return null;
                }

                Filter result = TranslateAuthorizeConditionGroup(authorizeInfo.Conditions, builder,pcinfo);

                return result;
            }

            /// <summary>
            /// Walks the group's linked conditions in order. Before each non-first condition it
            /// writes " &amp;&amp; " or " || ", so A, AND B, OR group(C) becomes "A &amp;&amp; B ||
            /// (C)" in the script.
            /// </summary>
            private Filter TranslateAuthorizeConditionGroup(AuthorizeConditionGroup conditionGroup, PermissionCheckDataBuilder builder,PropertysCheckInfo pcinfo)
            {
                Filter groupFilter = null;
                Filter conditionFilter = null;

                for (IAuthRelation current = conditionGroup.FirstCondition; current != null; current = current.Next)
                {
                    if (!current.IsFirstCondition)
                    {
                        switch (current.Relation)
                        {
                            case AuthConditionRelation.AND:
                                builder.AppendExpression(" && ");
                                break;
                            case AuthConditionRelation.OR:
                                builder.AppendExpression(" || ");
                                break;
                        }
                    }
                    if (current.IsGroup)
                    {
                        var g = (AuthorizeConditionGroup)current;
                        if (g.FirstCondition == null)
                        {
                            // An empty group contributes "(true)" to the script and is not
                            // recursed into.
                            builder.AppendExpression("(true)");
                        }
                        else
                        {
                            builder.AppendExpression("(");
                            conditionFilter = TranslateAuthorizeConditionGroup((AuthorizeConditionGroup)current, builder,pcinfo);
                            builder.AppendExpression(")");
                        }

                    }
                    else
                    {
                        conditionFilter = TranslateAuthorizeCondition((AuthorizeCondition)current, builder,pcinfo);
                    }
                    // The filter is merged only for AND or OR relations; any other relation value
                    // leaves groupFilter unchanged.
                    switch (current.Relation)
                    {
                        case AuthConditionRelation.AND:
                            {
                                groupFilter = groupFilter & conditionFilter;
                                break;
                            }
                        case AuthConditionRelation.OR:
                            {
                                groupFilter = groupFilter | conditionFilter;
                                break;
                            }
                    }
                }
                return groupFilter;
            }

            private static GroupFilterType GetGroupFilterType(AuthConditionRelation relation)
            {
                // Any relation other than AND maps to OR.
                if (relation != AuthConditionRelation.AND)
                {
                    return GroupFilterType.OR;
                }
                return GroupFilterType.AND;
            }

            private Filter TranslateAuthorizeCondition(AuthorizeCondition condition, PermissionCheckDataBuilder builder,PropertysCheckInfo pcinfo)
            {
                bool simpleChecking = false;
                // BEYOND, InterSect and NotOperator need a complex check; every other operator is
                // compared directly in the script.
                switch (condition.OP)
                {
                    case AuthConditionRelation.BEYOND:
                    case AuthConditionRelation.InterSect:
                    case AuthConditionRelation.NotOperator:
                        {
                            simpleChecking = false;
                            break;
                        }
                    default:
                        {
                            simpleChecking = true;
                            break;
                        }
                }

                // Any condition on an entity in the Deleted state is routed to a complex check.
                if (pcinfo != null && pcinfo.Value.GetEntityState() == EntityState.Deleted)
                {
                    simpleChecking = false;
                }

                string propertyName = condition.Operater;

                DateTime startTime = DateTime.Now;
                var sessionId = logger.BeginWriteTraceLog(LogLevel.DEBUG, "开始获取脚本引擎函数数据");
                object value = GetConditionValue(condition);
                logger.EndWriteTraceLog(sessionId, LogLevel.DEBUG, m => m("获取脚本引擎数据结束.耗时:{0}", DateTime.Now - startTime));
                if (simpleChecking)
                {
                    // Argument names come from the builder's current count. With ArgumentCount 2
                    // and path Dept.Code, this writes " checkPermission(entity, 'Dept.Code',
                    // param2, param3) ", where param2 holds the operator and param3 the value.
                    int argIndex = builder.ArgumentCount;
                    builder.AppendExpression(string.Format(" checkPermission(entity, '{0}', param{1}, param{2}) ", condition.Operater, argIndex, argIndex + 1));
                    builder.AddArgument("param" + argIndex, condition.OP);
                    builder.AddArgument("param" + (argIndex + 1), value);
                }
                else
                {
                    bool deletedLabelChecking = false;
                    // Flags the complex check when the entity is deleted and the rule's label id
                    // equals 4.
                    if (pcinfo != null && pcinfo.Value.GetEntityState() == EntityState.Deleted && condition.OptRuleInfo.Label.LabelId == 4)
                    {
                        deletedLabelChecking = true;
                    }
                    ComplexCheckData complexCheckData = new ComplexCheckData(condition, pcinfo, value, builder, deletedLabelChecking);
                    var key = builder.AddComplexChecking(complexCheckData);
                    // The script refers to the complex check's outcome by the key the builder
                    // returned.
                    builder.AppendExpression(string.Format("results['{0}']", key));
                }

                // A PartialFilter value is copied and rendered against the property. If the
                // property is the entity's key, it is rendered with an empty property name, and
                // its property names are recorded on the builder.
                if (value is PartialFilter)
                {
                    if (builder.Entity.EntityKey.PropertyName.Equals(propertyName))
                    {
                        propertyName = "";
                    }
                    var p = new PartialFilter((PartialFilter)value);
                    Filter filter = p.ToFilter(propertyName);
                    builder.AddPropertyNames(p.PropertyNames);
                    return filter;
                }

                OperatorType operatorType = PersistentUtility.GetOperatorType(condition.OP);

                // Plain values become a single property filter using the operator mapped from the
                // condition.
                return Filter.New(propertyName, operatorType, value);
            }

        }

        /// <summary>
        /// Has the same signature as CheckPermissionForScript.
        /// </summary>
        internal delegate bool CheckPermissionForScriptDelegate(IEntity entity, IPersistentEntityInfo entityInfo, string propertyPath, AuthConditionRelation op, object value);

        /// <summary>
        /// 脚本中的 checkPermission：按关系比较实体在属性路径上的值与权限值，关联实体按主键比较
        /// </summary>
        internal static bool CheckPermissionForScript(IEntity entity, IPersistentEntityInfo entityInfo, string propertyPath, AuthConditionRelation op, object value)
        {
            // A linked entity is replaced by its key value, so permission values are compared
            // against keys.
            object actual = PersistentUtility.GetEntityValue(entity, propertyPath);
            if (actual is IEntity)
            {
                actual = ((IEntity)actual).GetEntityKey().Value;
            }
            switch (PersistentUtility.GetOperatorType(op))
            {
                case OperatorType.Equal: return CompareValue(actual, value) == 0;
                case OperatorType.NotEqual: return CompareValue(actual, value) != 0;
                case OperatorType.GreaterThan: return CompareValue(actual, value) > 0;
                case OperatorType.GreaterThanEqual: return CompareValue(actual, value) >= 0;
                case OperatorType.LessThan: return CompareValue(actual, value) < 0;
                case OperatorType.LessThanEqual: return CompareValue(actual, value) <= 0;
                // For In and NotIn, value must be IEnumerable, or the cast throws
                // InvalidCastException. Membership uses CompareValue equality for each element.
                case OperatorType.In: return ((IEnumerable)value).Cast<object>().Any(v => CompareValue(actual, v) == 0);
                case OperatorType.NotIn: return !((IEnumerable)value).Cast<object>().Any(v => CompareValue(actual, v) == 0);
                // Any other operator type throws NotSupportedException.
                default: throw new NotSupportedException("不支持的操作符");
            }
        }

        /// <summary>
        /// 把权限值转换为实体值的类型后比较
        /// </summary>
        private static int CompareValue(object actual, object value)
        {
            if (actual == null || value == null)
            {
                // Two nulls are equal, and null sorts below any value. For example, actual null
                // with value 5 gives -1, so LessThan is true.
                return actual == value ? 0 : (actual == null ? -1 : 1);
            }
            // The permission value is converted to the entity value's type through an
            // invariant-culture string. For example, actual int 10 with value "5" converts to 5,
            // and CompareTo returns a positive number. The entity value must implement
            // IComparable.
            object expected = value.GetType() == actual.GetType() ? value
                : TypeDescriptor.GetConverter(actual.GetType()).ConvertFromInvariantString(Convert.ToString(value, CultureInfo.InvariantCulture));
            return ((IComparable)actual).CompareTo(expected);
        }

    }
}
