using System;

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
        private static VALRELIO.Runtime.Common.Logging.IGTPLog logger = VALRELIO.Runtime.Common.Logging.VALRELIOLogManager.GetLogger<AuthorizeTranslator>();

        /// <summary>
        /// 表达式相关值前缀
        /// </summary>
        private const String EXPR_PREFIX = "expr:";

        /// <summary>
        /// 获得真实的值,支持加减法运算[暂时只支持既有属性和枚举值,如果不是关联核心主数据或者不是数值,则抛出异常]
        /// </summary>
        protected static object GetConditionValue(VALRELIO.Auth.Service.AuthorizeCondition condition)
        {
            string rawValue = condition.GetConditionValue();
            object value = null;

            VALRELIO.Runtime.Metadata.Model.Entity.IPersistentEntityInfo entityInfo = VALRELIO.Runtime.Metadata.Engine.MetadataEngineFactory.Engine.GetObject<VALRELIO.Runtime.Metadata.Model.Entity.IPersistentEntityInfo>(condition.Root.TypeName);
            VALRELIO.Runtime.Metadata.Model.Entity.IColumnMappingPropertyDescriptor descriptor = VALRELIO.Auth.Permission.PersistentUtility.GetColumnMapDescriptor(entityInfo, condition.Operater);

            VALRELIO.Runtime.Scripts.IScriptEngine engine = VALRELIO.Runtime.Scripts.ScriptEngineManager.Manager.GetScriptEngine("filterEngine", true);

            if (condition.IsVariableCondition)
            {
                value = engine.Run(null, rawValue); //vq引擎，获取字段变量名称
            }
            else
            {
                switch (condition.OP)
                {
                    case VALRELIO.Auth.Service.AuthConditionRelation.In:
                    case VALRELIO.Auth.Service.AuthConditionRelation.NotIn:
                    case VALRELIO.Auth.Service.AuthConditionRelation.Test:
                        String[] rawValues = rawValue.Split(',');
                        object[] values = new object[rawValues.Length];
                        for (int i = 0; i < rawValues.Length; i++)
                        {
                            values[i] = GetConditionValue(descriptor, rawValues[i]);
                        }
                        value = values;
                        break;
                    case VALRELIO.Auth.Service.AuthConditionRelation.Extended:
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
        protected static object GetConditionValue(VALRELIO.Runtime.Metadata.Model.Entity.IColumnMappingPropertyDescriptor descriptor, string rawValue)
        {
            if (rawValue.StartsWith(EXPR_PREFIX))
            {
                string rawExpr = rawValue.Substring(EXPR_PREFIX.Length);
                VALRELIO.Runtime.Scripts.IScriptEngine engine = VALRELIO.Runtime.Scripts.ScriptEngineManager.Manager.GetScriptEngine("filterEngine", true);
                return engine.Run(null, rawExpr);
            }

            object value = null;
            VALRELIO.Runtime.Metadata.Model.DataType dataType = descriptor.DataType;
            switch (dataType.BasicType)
            {
                case VALRELIO.Runtime.Metadata.Model.BasicDataType.LiteralType:
                case VALRELIO.Runtime.Metadata.Model.BasicDataType.IntType:
                case VALRELIO.Runtime.Metadata.Model.BasicDataType.LongType:
                case VALRELIO.Runtime.Metadata.Model.BasicDataType.DecimalType:
                case VALRELIO.Runtime.Metadata.Model.BasicDataType.BooleanType:
                case VALRELIO.Runtime.Metadata.Model.BasicDataType.DateTimeType:
                case VALRELIO.Runtime.Metadata.Model.BasicDataType.GUIDType:
                case VALRELIO.Runtime.Metadata.Model.BasicDataType.StringType:
                    value = ConvertToCLRType(rawValue, dataType.BasicRuntimeType);
                    break;
                case VALRELIO.Runtime.Metadata.Model.BasicDataType.EnumType:
                    value = ConvertToVALRELIOEnum(rawValue, descriptor.DataType.FullTypeName);
                    break;

                case VALRELIO.Runtime.Metadata.Model.BasicDataType.EntityType:
                    if (descriptor.DataType.IsCollection)
                        throw new System.NotSupportedException();

                    VALRELIO.Runtime.Metadata.Model.Entity.ILinkPropertyInfo linkPropertyInfo = descriptor as VALRELIO.Runtime.Metadata.Model.Entity.ILinkPropertyInfo;
                    VALRELIO.Runtime.Metadata.Model.Entity.IEntityInfo subEntityInfo = linkPropertyInfo.OppositeEntity;
                    VALRELIO.Runtime.Metadata.Model.Entity.IPropertyInfo keyInfo = subEntityInfo[subEntityInfo.EntityKey.PropertyName];
                    value = ConvertToCLRType(rawValue, keyInfo.DataType.BasicRuntimeType);
                    break;
                default:
                    throw new System.NotSupportedException();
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
                value = targetType == typeof(Guid) ? new Guid(rawValue) : Convert.ChangeType(rawValue, targetType);
            }
            catch (FormatException fe)
            {
                throw new VALRELIOPermissionException(fe, "000003$CONVERT_PERMISSION_FILTER_FAILURE", rawValue, targetType.FullName);
            }
            return value;
        }

        private static object ConvertToVALRELIOEnum(string rawValue, string enumTypeName)
        {
            return VALRELIO.Runtime.DataObject.Enums.EnumFactory.ValueOf(enumTypeName, rawValue);
        }
    }
}
