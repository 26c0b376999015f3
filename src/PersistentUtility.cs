/*
 * Provides static helpers for permission conditions. They resolve a dotted property path to its
 * column-mapping descriptor through entity metadata. They read a dotted path's value from an
 * entity instance. They also map authorization relations to query operator types.
 */
using VALRELIO.Auth.Service;
using VALRELIO.Runtime.Biz.Query;
using VALRELIO.Runtime.DataObject;
using VALRELIO.Runtime.DataObject.Entity;
using VALRELIO.Runtime.Metadata.Engine;
using VALRELIO.Runtime.Metadata.Model.Entity;
using System;

namespace VALRELIO.Auth.Permission
{
    internal static class PersistentUtility
    {
        public static IColumnMappingPropertyDescriptor GetColumnMapDescriptor(IPersistentEntityInfo entityInfo, String propertyPath)
        {
            IPropertyInfo propInfo = null;
            // Each segment is looked up on the current entity, and after a link property the walk
            // moves to the linked type's metadata; for 'Dept.Code', the final descriptor comes
            // from the Dept entity's Code property.
            var props = propertyPath.Split('.');
            for (int i = 0; i < props.Length; i++)
            {
                var propName = props[i];
                propInfo = entityInfo[propName];

                //返回基础属性信息 CODE,ID,CODE
                if (props.Length == 1)
                {
                    return propInfo as IColumnMappingPropertyDescriptor;
                }

                //中间值
                if (propInfo is ILinkPropertyInfo)
                {
                    entityInfo = MetadataEngineFactory.Engine.GetObject<IPersistentEntityInfo>(propInfo.DataType.FullTypeName);
                }
            }
            // The cast yields null when the last property is not a column-mapping descriptor.
            return propInfo as IColumnMappingPropertyDescriptor;
        }

        public static Object GetEntityValue(IEntity entity, String propertyPath)
        {
            object val = null;

            string[] props = propertyPath.Split('.');
            // The loop stops as soon as an intermediate value is not an entity.
            for (int i = 0; i < props.Length && entity != null; i++)
            {
                var propName = props[i];
                val = entity[propName];
                entity = val as IEntity;
                // If a non-final segment is null or not an entity, the result is reset to null
                // rather than keeping that intermediate value; for example, 'Dept.Code' with a
                // null Dept gives null.
                if (entity == null && i < props.Length - 1)
                    val = null;
            }
            return val;
        }

        public static OperatorType GetOperatorType(AuthConditionRelation op)
        {
            // Greater maps to strict greater-than and GreaterThan to greater-or-equal; Inferior
            // and InferiorThan likewise map to less-than and less-or-equal. Relations not listed
            // here, such as Extended, throw NotSupportedException.
            switch (op)
            {
                case AuthConditionRelation.Divergent:
                    return OperatorType.NotEqual;
                case AuthConditionRelation.NotIn:
                    return OperatorType.NotIn;
                case AuthConditionRelation.Test:
                    return OperatorType.Extend;
                case AuthConditionRelation.Greater:
                    return OperatorType.GreaterThan;
                case AuthConditionRelation.GreaterThan:
                    return OperatorType.GreaterThanEqual;
                case AuthConditionRelation.Equal:
                    return OperatorType.Equal;
                case AuthConditionRelation.In:
                    return OperatorType.In;
                case AuthConditionRelation.Inferior:
                    return OperatorType.LessThan;
                case AuthConditionRelation.InferiorThan:
                    return OperatorType.LessThanEqual;
                default:
                    throw new NotSupportedException("不支持的操作符");
            }
        }
    }
}
