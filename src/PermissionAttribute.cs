/*
 * Declares method-level permission marker attributes and a translator base that turns
 * authorization condition text into runtime values. GetConditionValue first resolves the
 * condition's property through the root entity's metadata. It then does one of three things: runs
 * the raw text in the permission script engine, splits it into a list for In, NotIn and Test, or
 * converts a single value to the property's CLR type, enum, or linked entity key type. Format
 * failures during conversion are rewrapped as a permission exception naming the raw value and the
 * target type.
 */
using System;
using VALRELIO.Auth.Service;
using VALRELIO.Runtime.Common.Logging;
using VALRELIO.Runtime.DataObject.Enums;
using VALRELIO.Runtime.Metadata.Engine;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Metadata.Model.Entity;
using VALRELIO.Runtime.Scripts;

namespace VALRELIO.Auth.Permission
{
    /// <summary>
    /// GTP权限标记基类
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public abstract class PermissionAttribute : Attribute
    {
    }

    /// <summary>
    /// 自定义检查授权标记属性
    /// </summary>
    public class CustomCheckingAttribute : PermissionAttribute
    {

    }

    /// <summary>
    /// 表达式解析成SpringQL
    /// </summary>
    internal abstract class AuthorizeTranslator
    {
        private static IGTPLog logger = VALRELIOLogManager.GetLogger<AuthorizeTranslator>();

        /// <summary>
        /// 表达式相关值前缀
        /// </summary>
        private const String EXPR_PREFIX = "expr:";

        /// <summary>
        /// 获得真实的值,支持加减法运算[暂时只支持既有属性和枚举值,如果不是关联核心主数据或者不是数值,则抛出异常]
        /// </summary>
        protected static object GetConditionValue(AuthorizeCondition condition)
        {
            string rawValue = condition.GetConditionValue();
            object value = null;

            // The root type's metadata, and the descriptor for condition.Operater used as a
            // property path, are resolved before branching, so even script-based conditions need a
            // resolvable property.
            IPersistentEntityInfo entityInfo = MetadataEngineFactory.Engine.GetObject<IPersistentEntityInfo>(condition.Root.TypeName);
            IColumnMappingPropertyDescriptor descriptor = PersistentUtility.GetColumnMapDescriptor(entityInfo, condition.Operater);

            // The engine is fetched up front because both the variable branch and the Extended
            // branch run the raw text through it.
            IScriptEngine engine = ScriptEngineManager.Manager.GetScriptEngine(PermissionUtils.ScriptEngineName, true);

            if (condition.IsVariableCondition)
            {
                value = engine.Run(null, rawValue); //vq引擎，获取字段变量名称
            }
            else
            {
                switch (condition.OP)
                {
                    case AuthConditionRelation.In:
                    case AuthConditionRelation.NotIn:
                    case AuthConditionRelation.Test:
                        // For 'A,B,C' this gives three items, each converted separately through
                        // the descriptor overload and collected into an object array.
                        String[] rawValues = rawValue.Split(',');
                        object[] values = new object[rawValues.Length];
                        for (int i = 0; i < rawValues.Length; i++)
                        {
                            values[i] = GetConditionValue(descriptor, rawValues[i]);
                        }
                        value = values;
                        break;
                    case AuthConditionRelation.Extended:
                        {
                            value = engine.Run(null, rawValue);
                        }
                        break;
                    default:
                        value = GetConditionValue(descriptor, rawValue);
                        break;
                }
            }
            return value;
        }

        /// <summary>
        /// 获得真实的值,支持加减法运算[暂时只支持既有属性和枚举值,如果不是关联核心主数据或者不是数值,则抛出异常]
        /// </summary>
        protected static object GetConditionValue(IColumnMappingPropertyDescriptor descriptor, string rawValue)
        {
            // An 'expr:' prefix bypasses type conversion: the rest of the text is run as a script
            // and its result is returned as is, so each item of a list can also be an expression.
            if (rawValue.StartsWith(EXPR_PREFIX))
            {
                string rawExpr = rawValue.Substring(EXPR_PREFIX.Length);
                IScriptEngine engine = ScriptEngineManager.Manager.GetScriptEngine(PermissionUtils.ScriptEngineName, true);
                return engine.Run(null, rawExpr);
            }

            object value = null;
            DataType dataType = descriptor.DataType;
            switch (dataType.BasicType)
            {
                case BasicDataType.LiteralType:
                case BasicDataType.IntType:
                case BasicDataType.LongType:
                case BasicDataType.DecimalType:
                case BasicDataType.BooleanType:
                case BasicDataType.DateTimeType:
                case BasicDataType.GUIDType:
                case BasicDataType.StringType:
                    // All scalar basic types share one path, converting by the descriptor's
                    // runtime CLR type.
                    value = ConvertToCLRType(rawValue, dataType.BasicRuntimeType);
                    break;
                case BasicDataType.EnumType:
                    value = ConvertToVALRELIOEnum(rawValue, descriptor.DataType.FullTypeName);
                    break;

                case BasicDataType.EntityType:
                    // Collection-valued links are rejected; a single link is converted to the key
                    // type of the entity on the other side, so the raw text must hold a key value.
                    if (descriptor.DataType.IsCollection)
                        throw new NotSupportedException();

                    ILinkPropertyInfo linkPropertyInfo = descriptor as ILinkPropertyInfo;
                    IEntityInfo subEntityInfo = linkPropertyInfo.OppositeEntity;
                    IPropertyInfo keyInfo = subEntityInfo[subEntityInfo.EntityKey.PropertyName];
                    value = ConvertToCLRType(rawValue, keyInfo.DataType.BasicRuntimeType);
                    break;
                default:
                    throw new NotSupportedException();
            }

            return value;
        }

        private static object ConvertToCLRType(string rawValue, Type targetType)
        {
            object value=null;
            //去掉"，避免日期值带引号导致权限过滤条件转换错误
            if (targetType == typeof(DateTime))
            {
                rawValue = rawValue.Trim('"');
            }
            try
            {
                // Guid is special-cased because Convert.ChangeType cannot convert a string to
                // Guid; every other target goes through ChangeType.
                value = targetType == typeof(Guid) ? new Guid(rawValue) : Convert.ChangeType(rawValue, targetType);
            }
            catch (FormatException fe)
            {
                // Only FormatException is wrapped; other conversion exceptions, such as an invalid
                // cast or an overflow, propagate unchanged.
                throw new VALRELIOPermissionException(fe, PermissionErrorCode.CONVERT_PERMISSION_FILTER_FAILURE, rawValue, targetType.FullName);
            }
            return value;
        }

        private static object ConvertToVALRELIOEnum(string rawValue, string enumTypeName)
        {
            return EnumFactory.ValueOf(enumTypeName, rawValue);
        }
    }
}
