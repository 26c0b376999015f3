/*
 * Serves as the abstract base for per-entity data permission checkers. It resolves the entity's
 * metadata from its name once, at construction. Subclasses supply the read-condition appending,
 * the persistent demand check, and entering and leaving the safe permission scope. Private helpers
 * turn an entity or a key value into an equality condition on the entity's primary key. A
 * protected helper converts conditions to query form through a property-path alias map.
 */
using System.Collections.Generic;
using VALRELIO.Runtime.Biz.Query;
using VALRELIO.Runtime.Common.Logging;
using VALRELIO.Runtime.DataObject;
using VALRELIO.Runtime.DataObject.Entity;
using VALRELIO.Runtime.EntityService.Conditions;
using VALRELIO.Runtime.EntityService.Conditions.Uitls;
using VALRELIO.Runtime.Metadata.Engine;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Metadata.Model.Entity;

namespace VALRELIO.Auth.Permission
{
    public abstract class DataPermissionChecker : IDataPermissionChecker
    {
        private static readonly IGTPLog logger = VALRELIOLogManager.GetLogger<DataPermissionChecker>();
        /// <summary>
        /// Assigned once in the constructor and exposed to subclasses through EntityInfo.
        /// </summary>
        private IEntityInfo _entityInfo;

        /// <summary>
        /// 为了和非缓存的数据权限老接口兼容的DsName
        /// </summary>
        private string _dsName;

        /// <summary> 
        /// 获取当前EntityType名称 
        /// </summary> 
        protected IEntityInfo EntityInfo
        {
            get { return _entityInfo; }
        }

        /// <summary>
        /// 获取记录数据操作服务的DataSource名称，只是为了和非缓存的数据权限持久化、封装的老接口兼容
        /// </summary>
        protected internal string DataSourceName
        {
            get { return _dsName; }
            set { _dsName = value; }
        }

        protected DataPermissionChecker(string entityName)
        {
            // Metadata is looked up here only, so each checker instance stays bound to the entity
            // named when it was built.
            _entityInfo = MetadataHelper.Instance.GetEntityInfo(entityName);
        }

        #region 授权检查之前进行权限表达式过滤相关的操作

        /// <summary> 
        /// 以实例判断为条件，判断调用者是否有对应的操作权限，如果没有权限则抛出异常 
        /// <para>目前无权限的情况下，是替换查询条件，将不可见的数据过滤掉</para> 
        /// </summary> 
        public abstract void AppendPermissionConditionForRead(IExtendConditionInfo conditionInfo);

        private Condition FromEntityKey(IEntity entity)
        {
            // Checked before the entity is read, so a keyless entity fails with a metadata
            // exception and a trace log entry instead of a null dereference on EntityKey.
            if (_entityInfo.EntityKey == null)
            {
                logger.WriteTraceLog(LogLevel.Trace, string.Format("给定的实体【{0}】没有主键信息", _entityInfo.FullName));
                throw new VALRELIOMetadataException("000014$ENTITY_NOT_EXIST_KEY", _entityInfo.FullName);
            }

            // Reads the key property through the entity's name indexer; a null value is rejected
            // with a data exception before any condition is built.
            var keyVal = entity[_entityInfo.EntityKey.PropertyName];
            if (keyVal == null)
            {
                logger.WriteTraceLog(LogLevel.Trace, string.Format("实体[{0}]主键不能为null", entity.GetTypeName()));
                throw new VALRELIODataException("000018$ENTITY_KEY_VALUE_IS_NULL", entity.GetTypeName());
            }

            // Delegates to the value overload, which repeats the key check and builds the
            // condition.
            var cond = FromEntityKey(keyVal);
            return cond;
        }

        private Condition FromEntityKey(object value)
        {
            var entityKey = _entityInfo.EntityKey;
            if (entityKey == null)
            {
                logger.WriteTraceLog(LogLevel.Trace, string.Format("给定的实体【{0}】没有主键信息", _entityInfo.FullName));
                throw new VALRELIOMetadataException("000014$ENTITY_NOT_EXIST_KEY", _entityInfo.FullName);
            }
            // For an entity whose key property is ID and a value of 42, this yields
            // Condition.Equal("ID", 42).
            return Condition.Equal(entityKey.PropertyName, value);
        }

        /// <summary>
        /// ConditionInfo 转换为 TrackingQueryCondition
        /// </summary>
        /// <param name="condition"></param>
        /// <param name="propertyPathAliasMap"></param>
        /// <returns></returns>
        protected Condition ConvertToQueryCondition(Condition condition, IDictionary<string, string> propertyPathAliasMap)
        {
            // The alias map is passed through unchanged, and ConditionUtils performs the
            // conversion.
            return ConditionUtils.ConvertToQueryCondition(condition, propertyPathAliasMap);
        }
        #endregion 授权检查之前进行权限表达式过滤相关的操作

        /// <summary>
        /// 非持久化授权检查是否满足
        /// <para>判断<see href="value"/>是否满足<see cref="EntityInfo.Filter"/></para>
        /// </summary>
        /// <param name="value"></param>
        /// <param name="throwOnFailure"></param>
        /// <returns></returns>
        public abstract bool PersistentDemand(object value, bool throwOnFailure);


        /// <summary>
        /// 使当前线程进入安全权限检查调用作用域
        /// <para>进入安全权限检查时，不再对从缓存加载出来的数据采用权限检查器进行检查</para>
        /// </summary>
        public abstract void EnterSafePermissionScope();

        /// <summary>
        /// 离开安全权限检查调用作用域
        /// <para>离开安全权限检查时，从缓存加载出来的数据将再次采用权限检查器进行检查</para>
        /// </summary>
        public abstract void LeaveSafePermissionScope();
    }
}
