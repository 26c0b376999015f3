/*
 * Enforces row-level data permissions for one entity on both reads and writes. For reads,
 * GetPermissionCondition takes the permission data from the current PermissionCheckDataScope. It
 * resolves that data's property paths to SQL column references, builds the inner-join text those
 * paths need, and caches the result in the scope. For writes, PersistentDemand handles keys and
 * deleted entities by re-querying the record with the permission condition added. Other entities
 * are judged by a script condition, whose complex sub-checks run as batched COUNT queries per data
 * source. A per-request counter in RequestContext marks safe scopes, where read conditions and key
 * checks are skipped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

using VALRELIO.Runtime.Biz.Query;
using VALRELIO.Runtime.Biz.Service;
using VALRELIO.Runtime.Common.Context;
using VALRELIO.Runtime.Common.Logging;
using VALRELIO.Runtime.DataObject.Entity;
using VALRELIO.Runtime.EntityService;
using VALRELIO.Runtime.EntityService.Conditions;
using VALRELIO.Runtime.EntityService.Entity;
using VALRELIO.Runtime.EntityService.Query;
using VALRELIO.Runtime.Metadata.Engine;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Metadata.Model.Entity;
using VALRELIO.Runtime.Metadata.Model.Query;
using VALRELIO.Runtime.Scripts;
using VALRELIO.Auth.Service;

using System.Collections.Specialized;
using System.Linq;
namespace VALRELIO.Auth.Permission.Impl
{
    /// <summary>
    /// query(value) -> value可以是Key，KeyCriteria，Entity
    /// </summary>
    class DefaultDataPermissionChecker : DataPermissionChecker
    {
        /// <summary>
        /// Returned by UpdateOrCreateDemand when no scope or no script condition exists, so such
        /// writes pass.
        /// </summary>
        private const bool DefaultResult = true;
        /// <summary>
        /// Describes one dotted permission path whose leading sections already match joins of the
        /// query, and which still needs joins built from StartIndex onward, starting at ParentAlias
        /// and ParentEntityInfo.
        /// </summary>
        private struct PermissionJoinSnippetInfo // 多次关联时进行拼接
        {
            public string ParentAlias; // 父表中的实际名称, 取的是表别名
            public IPersistentEntityInfo ParentEntityInfo; // 父实体元数据
            public string[] OperatorSections; // 参与拼接的子关联属性路径
            public int StartIndex; // 开始拼接位置
            public string ParentPropertyPath; // 父关联属性路径
        }
        private static readonly IGTPLog logger = VALRELIOLogManager.GetLogger<DefaultDataPermissionChecker>();
        /// <summary>
        /// RequestContext key holding the nesting depth of safe permission scopes for the current
        /// request.
        /// </summary>
        private const string SAFE_PERMISSION_SCOPE_COUNT = "$$__SAFE_PERMISSION_SCOPE_COUNT__$";
        /// <summary>
        /// 使用实体名称初始化
        /// </summary>
        /// <param name="entityName"></param>
        public DefaultDataPermissionChecker(string entityName) : base(entityName) { }

        /// <summary>
        /// 读权限处理
        /// </summary>
        /// <param name="conditionInfo"></param>
        public override void AppendPermissionConditionForRead(IExtendConditionInfo conditionInfo)
        {
            AppendPermissionCondition(conditionInfo);
        }

        private void AppendPermissionCondition(IExtendConditionInfo conditionInfo)
        {
            string snippet;
            // With no condition, conditionInfo is left untouched, so a null snippet never replaces
            // an existing one.
            Condition condition = GetPermissionCondition(out snippet);
            if (condition == null)
                return;

            conditionInfo.Condition = condition;
            conditionInfo.JoinSneppet = snippet;
        }

        /// <summary>
        /// 获取实体权限关联的查询条件
        /// </summary>
        /// <param name="joinSnippet">关联的关系SQL代码段</param>
        /// <returns></returns>
        public Condition GetPermissionCondition(out string joinSnippet)
        {
            joinSnippet = null;

            // Inside a safe scope no filter applies at all; null here means no permission
            // condition.
            if (InSafePermission)
                return null;

            //获取检查数据范围
            PermissionCheckDataScope scope = PermissionCheckDataScope.Current;
            // Without an active scope there is no permission data to apply.
            if (scope == null)
                return null;

            Condition condition = null;
            IEntityInfo targetEntityInfo = EntityInfo;
            //1、查询，则根据关联属性，生成权限条件，进行数据过滤【当前实体必须扩展标记约束，关联属性有Pojo数据权限控制】
            if (targetEntityInfo is IQueryEntityInfo)
            {
                IQueryEntityInfo queryInfo = targetEntityInfo as IQueryEntityInfo;
                //1.1 查找第一个权限数据模板，沿着模板，查询对应匹配的权限属性
                PermissionCheckData pd = scope.GetData(queryInfo.FullName);
                // A hit is normally the entry cached further down by an earlier call. Because that
                // entry is stored even when its condition is null, later calls return at once
                // either way.
                if (pd != null)
                {
                    //进来的频率非常高，直接返回，优化性能
                    joinSnippet = pd.AuthQueryPermissionJoinSnippet;
                    return pd.Condition;
                }

                // Walks down nested query definitions until it reaches the one built directly on a
                // persistent entity. Permission paths are resolved against that query's joins and
                // entity alias.
                while (!(queryInfo.Entity is IPersistentEntityInfo))
                {
                    queryInfo = queryInfo.Entity as IQueryEntityInfo;
                }

                //1.2 生成数据权限条件(构建关联关系), 权限关联有可能拼接有多个INNER JOIN，参与拼接的十分复杂，减少拼接的重复几率，做缓存
                //实体名称和对应的别名

                pd = scope.GetData(queryInfo.Entity.FullName);
                // No permission data for the underlying persistent entity means no filter, and
                // nothing is cached.
                if (pd == null)
                    return null;
                // aliasMap maps a dotted link path such as "Dept.Org" to the table alias that
                // joins it. propertyPathAliasMap maps a full property path to the alias.column
                // text that the condition uses.
                IDictionary<string, string> aliasMap = new Dictionary<string, string>();
                IDictionary<string, string> propertyPathAliasMap = new Dictionary<string, string>();

                // The order matters: the first pass records the aliases of joins the query already
                // has, so the second pass reuses them instead of emitting duplicate joins.
                IList<PermissionJoinSnippetInfo> permissionSnippetList = GetPermissionJoinSnippetInfo(queryInfo, aliasMap, propertyPathAliasMap, pd);
                string joinString = null;
                // The list is never null as written, and an empty list yields an empty join
                // string.
                if (permissionSnippetList != null)
                {
                    joinString = GetPermissionJoinString(permissionSnippetList, aliasMap, propertyPathAliasMap);
                }

                condition = pd != null ? pd.Condition : null;
                if (condition != null)
                {
                    // The condition is converted with the path-to-column map built above. The join
                    // snippet is only handed out together with a non-null condition.
                    condition = ConvertToQueryCondition(condition, propertyPathAliasMap);
                    joinSnippet = joinString;
                }

                pd = new PermissionCheckData
                {
                    Condition = condition,
                    AuthQueryPermissionJoinSnippet = joinString
                };

                // Stored under the FullName of queryInfo after the loop above narrowed it. The
                // lookup at the top of a later call hits this entry when that same query is the
                // target.
                scope.SetData(queryInfo.FullName, pd);

            }
            else if (targetEntityInfo is IPersistentEntityInfo)
            {
                //2、编辑，则获取主数据对象权限条件
                PermissionCheckData pd = scope.GetData(targetEntityInfo.FullName);
                // For a persistent entity the stored condition is returned as is, joinSnippet
                // stays null, and nothing is cached.
                condition = pd != null ? pd.Condition : null;
            }

            return condition;
        }

        /// <summary>
        /// 生成权限关联SQL代码段
        /// </summary>
        /// <param name="snippetList"></param>
        /// <param name="aliasMap"></param>
        /// <param name="propertyPathAliasMap"></param>
        /// <returns></returns>
        private static string GetPermissionJoinString(IList<PermissionJoinSnippetInfo> snippetList, IDictionary<string, string> aliasMap, IDictionary<string, string> propertyPathAliasMap)
        {
            // Each snippet's remaining sections are walked in turn, and the dotted path is
            // extended one section at a time. Example: "Dept.Org.Code", with only Dept joined by
            // the query, starts at index 1 with parent path "Dept". "Org" is a link, so it gets an
            // inner join with a pmi alias. "Code" is a column, so
            // propertyPathAliasMap["Dept.Org.Code"] becomes that quoted alias plus its column.
            StringBuilder sb = new StringBuilder(500);
            foreach(var info in snippetList)
            {
                IPersistentEntityInfo parentEntityInfo = info.ParentEntityInfo;
                string[] sections = info.OperatorSections;
                string parentAlias = null;
                // Seeding with the parent path makes every built path start from the query root.
                // When StartIndex is 0 the seed is empty, so no leading dot is added.
                StringBuilder pathBuilder = new StringBuilder(info.ParentPropertyPath, 500);
                string parentPath = info.ParentPropertyPath;
                for (int i = info.StartIndex; i < sections.Length; i++)
                {
                    if (pathBuilder.Length > 0)
                        pathBuilder.Append(".");
                    string section = sections[i];
                    // Uses the alias recorded for the current parent path, either a query join or
                    // a join generated earlier. Only when none exists does it fall back to the
                    // snippet's original ParentAlias.
                    if (!aliasMap.TryGetValue(parentPath, out parentAlias))
                    {
                        parentAlias = info.ParentAlias; //原始的
                    }
                    pathBuilder.Append(section);
                    parentPath = pathBuilder.ToString();
                    string propertyColumn = null;
                    // The section is looked up on parentEntityInfo, which must follow each link;
                    // it is advanced when a join is created or an already-mapped link is passed.
                    IPropertyInfo propertyInfo = parentEntityInfo[section];
                    if (!propertyPathAliasMap.ContainsKey(parentPath))
                    {
                        if (propertyInfo is ILinkPropertyInfo)
                        {
                            // An alias already recorded for this path means the join exists, so no
                            // join text or column entry is added here.
                            if (aliasMap.ContainsKey(parentPath))
                                continue;
                            // The alias comes from the sum of two string hash codes, which may
                            // wrap and turn negative (for example pmi-12345). It is always written
                            // quoted in the SQL.
                            string alias = "pmi" + (parentAlias.GetHashCode() + section.GetHashCode());
                            ILinkPropertyInfo linkPropertyInfo = (ILinkPropertyInfo)propertyInfo;
                            IPersistentEntityInfo opEntityInfo = linkPropertyInfo.OppositeEntity;
                            propertyColumn = ((IPersistentPropertyInfo)opEntityInfo[opEntityInfo.EntityKey.PropertyName]).ColumnName;

                            // The join matches the parent's link column to the key column of the
                            // linked entity's table.
                            sb.AppendFormat("inner join {0} as \"{1}\" on \"{2}\".{3} = \"{1}\".{4}\r\n", 
                                            opEntityInfo.Table.DbTableName, alias,
                                            parentAlias, linkPropertyInfo.ColumnName, propertyColumn);
                            aliasMap.Add(parentPath, alias);

                            // Later sections of the path are resolved on the joined entity under
                            // its new alias.
                            parentEntityInfo = opEntityInfo;
                            parentAlias = alias;
                        }
                        else if (propertyInfo is IPersistentPropertyInfo)
                        {
                            propertyColumn = ((IPersistentPropertyInfo)propertyInfo).ColumnName;
                        }
                        else
                        {
                            logger.WriteTraceLog(LogLevel.DEBUG, string.Format("实体[{0}]中不存在属性名称为[{1}]的属性", parentEntityInfo.FullName, section));
                            // One unknown section fails the whole join build with a metadata
                            // exception.
                            throw new VALRELIOMetadataException("000012$CAN_NOT_FIND_PROPERTY", parentEntityInfo.FullName, section);
                        }
                        // For a link, parentAlias was just switched to the new alias, so the link
                        // path maps to the joined table's key column. For a plain column, it maps
                        // to the parent's alias.
                        propertyPathAliasMap.Add(parentPath, "\"" + parentAlias + "\"." + propertyColumn);
                    }
                    else if (propertyInfo is ILinkPropertyInfo)
                    {
                        // The path is already mapped, but the current entity still has to move
                        // across the link so that the next section resolves.
                        parentEntityInfo = ((ILinkPropertyInfo)propertyInfo).OppositeEntity;
                    }
                }

            }

            return sb.ToString();
        }

        /// <summary>
        /// 获取权限关联的Join节点, 主要是为了拼接SQL
        /// </summary>
        /// <param name="queryInfo"></param>
        /// <param name="aliasMap"></param>
        /// <param name="propertyPathAliasMap"></param>
        /// <param name="pd"></param>
        /// <returns></returns>
        private static IList<PermissionJoinSnippetInfo> GetPermissionJoinSnippetInfo(IQueryEntityInfo queryInfo, IDictionary<string, string> aliasMap, IDictionary<string, string> propertyPathAliasMap, PermissionCheckData pd)
        {
            // Each permission property path is classified. A name without a dot maps straight to a
            // column of the query's own entity. A dotted path is matched section by section
            // against the query's joins and their sub-joins, and the first unmatched section
            // produces a snippet that GetPermissionJoinString completes. A path fully covered by
            // existing joins adds no snippet.
            IList<string> propertyNames = pd.PropertyNames;
            IList<PermissionJoinSnippetInfo> snippetList = new List<PermissionJoinSnippetInfo>();
            foreach (string propertyName in propertyNames)
            {
                // Matching starts from the query's own entity alias and moves to each matched
                // join's alias.
                string previousAlias = queryInfo.EntityAlias;
                string[] sections;
                if (propertyName.IndexOf('.') < 0)
                {
                    string propertyColumn = GetColumnName(queryInfo.Entity, propertyName);
                    if (!propertyPathAliasMap.ContainsKey(propertyName))
                    {
                        // Example: property Code with column CODE and entity alias a gives a.CODE.
                        // The first entry for a name wins.
                        propertyPathAliasMap.Add(propertyName, previousAlias + "." + propertyColumn);
                    }
                    continue;
                }
                else
                {
                    sections = propertyName.Split('.');
                }
                //异常的实体配置控制, 直接跳出循环, 避免错误
                MetadataList<IJoinInfo> joins = queryInfo.Joins;
                IPersistentEntityInfo currentEntityInfo = (IPersistentEntityInfo)queryInfo.Entity;
                for (int i = 0; i < sections.Length; i++)
                {
                    string section = sections[i];
                    // A join matches only when its RelationPath equals this single section.
                    // Descending through SubJoins lets the next section match at the next level.
                    IJoinInfo joinInfo = joins.FirstOrDefault(j => j.RelationPath == section);
                    if (joinInfo == null) //跳出循环，只进行部分拼接, 进行优化检查
                    {
                        // This is the already-matched prefix. For "Dept.Org.Code" with only Dept
                        // joined, i is 1 and the prefix is "Dept"; at i 0 it is empty.
                        string parentPath = string.Join(".", sections, 0, i);
                        snippetList.Add(new PermissionJoinSnippetInfo
                        {
                            ParentAlias = previousAlias,
                            ParentPropertyPath = parentPath,
                            ParentEntityInfo = currentEntityInfo,
                            OperatorSections = sections,
                            StartIndex = i
                        });

                        break;
                    }

                    previousAlias = joinInfo.JoinAlias;
                    currentEntityInfo = (IPersistentEntityInfo)joinInfo.Entity;
                    joins = joinInfo.SubJoins;

                    string path = string.Join(".", sections, 0, i + 1);
                    if (!aliasMap.ContainsKey(path))
                    {
                        // When several permission paths share a prefix, the first alias recorded
                        // for it is kept.
                        aliasMap.Add(path, previousAlias);
                    }
                }

            }

            return snippetList;
        }

        /// <summary>
        /// A link property resolves to its own column, not the column of the entity it points to.
        /// Any other kind of property throws.
        /// </summary>
        private static string GetColumnName(IEntityInfo entityInfo, string property)
        {
            IPropertyInfo propertyInfo = entityInfo[property];
            string propertyColumn = null;
            if (propertyInfo is IPersistentPropertyInfo)
            {
                propertyColumn = ((IPersistentPropertyInfo)propertyInfo).ColumnName;
            }
            else if (propertyInfo is ILinkPropertyInfo)
            {
                propertyColumn = ((ILinkPropertyInfo)propertyInfo).ColumnName;
            }
            else
            {
                throw new InvalidOperationException();
            }
            return propertyColumn;
        }

        #region 写权限检查
        /// <summary>
        /// 持久化权限判定
        /// </summary>
        /// <param name="value">待检查的对象</param>
        /// <param name="throwOnFailure">检查不通过是否抛异常</param>
        /// <returns>true-权限检描通过</returns>
        public override bool PersistentDemand(object value, bool throwOnFailure)
        {
            // Bare keys and KeyCriteria are checked by querying for the record with the permission
            // condition added.
            if ((value is KeyCriteria) || AbstractKey.CheckKeyType(value, false))//KeyCriteria或者一个key值
            {
                return DemandExistRecordByKey(value, throwOnFailure);
            }

            if (value is VALRELIOEntity) //实体对象
            {
                if ((value as VALRELIOEntity).GetEntityState() == EntityState.Deleted)
                {
                    // A deleted entity is checked only by its key, like a bare key value, so the
                    // record must still pass the read permission condition.
                    return DemandExistRecordByKey((value as VALRELIOEntity).GetEntityKey().Value, throwOnFailure);
                }
                else
                {
                    return UpdateOrCreateDemand(value as VALRELIOEntity, throwOnFailure);
                }


            }

            logger.WriteTraceLog(LogLevel.DEBUG, string.Format("数据权限检查不支持的数据对象: {0}", value));
            // Unsupported values throw whatever throwOnFailure says.
            throw new VALRELIOPermissionErrorsException(PermissionErrorsErrorCode.NOT_SUPPORT_CHECKED_VALUE, value);
        }

        /// <summary>
        /// 读取实体并检查权限
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="throwOnFailure"></param>
        /// <returns></returns>
        private bool UpdateOrCreateDemand(IEntity entity, bool throwOnFailure)
        {
            //检查数据范围
            PermissionCheckDataScope scope = PermissionCheckDataScope.Current;
            if (scope == null)
                return DefaultResult;
            PermissionCheckData pd = scope.GetData(EntityInfo.FullName);
            if (pd == null || pd.ScriptCondition == null)
                return DefaultResult;

            IScriptEngine engine = ScriptEngineManager.Manager.GetScriptEngine(PermissionUtils.ScriptEngineName, true);
            IScriptContext context = ScriptEngineManager.Manager.CreateContext();
            context.AllowClr = true;
            // The script sees the entity, a checkPermission function bound to this checker's
            // entity info, and every argument in pd.Arguments.
            context.SetParameter("entity", entity);
            PropertysCheckInfo.CheckPermissionForScriptDelegate checkPermission = PropertysCheckInfo.CheckPermissionForScript;
            context.SetParameter("checkPermission", new Func<IEntity, string, AuthConditionRelation, object, bool>((e, path, op, v) => checkPermission(e, EntityInfo as IPersistentEntityInfo, path, op, v)));
            context.SetParameters(pd.Arguments);

            IList<ComplexCheckData> complexCheckData = pd.ComplexCheckingData;
            bool result = false;
            // Evaluation runs in two passes. The script first runs with every complex result set
            // to true; if it already fails, no queries are run. Otherwise the real results replace
            // the placeholders and the script runs again. Example: for "flag && results[k]" with
            // flag false, the result is false without any database query.
            if (complexCheckData != null && complexCheckData.Count > 0)
            {
                //先预先给予结果为真
                IDictionary results = CreateAllTrueComplexResults(pd.ComplexCheckingData);
                context.SetParameter("results", results);
                // The cast throws if the script returns null or a non-boolean value.
                result = (bool)engine.Run(context, pd.ScriptCondition);
                if (result)
                {
                    ComputeComplexCheckResults(entity, pd, results);
                    result = (bool)engine.Run(context, pd.ScriptCondition);
                }
            }
            else
            {
                result = (bool)engine.Run(context, pd.ScriptCondition);
            }
            

            if (!result)
            {
                if (throwOnFailure)
                {
                    SessionContext sc = DataContextManager.SessionContext;
                    // The failure carries the session's user name.
                    throw new VALRELIOPermissionException(PermissionErrorCode.HAS_NO_DATA_PERMISSION, sc.UserName);
                }
                else
                {
                    return false;
                }
            }
            return true;

        }

        private IDictionary CreateAllTrueComplexResults(IList<ComplexCheckData> list)
        {
            // Keyed by DataKey, and Add throws on a duplicate DataKey.
            IDictionary results = new HybridDictionary(list.Count);
            for (int i = 0; i < list.Count; i++)
            {
                results.Add(list[i].DataKey, true);
            }
            return results;
        }

        /// <summary>
        /// For each complex check, a filter is built from the check's stored filter plus equality
        /// conditions taken from the entity, then turned into a query. The queries are grouped per
        /// session factory, and each one is run wrapped in a COUNT(*). The outcome is count greater
        /// than zero, written into results under the check's DataKey over the true placeholder.
        /// </summary>
        private static void ComputeComplexCheckResults(IEntity entity, PermissionCheckData pd, IDictionary results)
        {
            IList<ComplexCheckData> complexCheckData = pd.ComplexCheckingData;
            if (complexCheckData == null || complexCheckData.Count == 0)
                return;
            // 根据数据源分批
            var groups = pd.ComplexCheckingData.GroupBy(data =>
            {
                string dsName = ServiceFactory.GetServiceDataSourceName(data.MainEntityInfo.FullName);
                return EntitySessionFactory.GetSessionFactory(dsName, true);
            });

            foreach (var group in groups)
            {
                IEntitySessionFactory factory = group.Key;
                // The session must implement INativeQuery for the batch below to run.
                INativeQuery nativeQuery = factory.GetSession() as INativeQuery;
                // This list runs parallel to queryList: index n holds the DataKey of the nth query
                // and routes the nth count back to results.
                List<string> resultKeyList = new List<string>();
                IList<IEntityQuery> queryList = new List<IEntityQuery>();
                foreach (var data in group)
                {
                    //检查取值是否为予更新的值
                    var value = PersistentUtility.GetEntityValue(entity, data.FullPropertyPath);
                    object linkValue = null;
                    if (data.IsLinkProperty)
                    {
                        linkValue = PersistentUtility.GetEntityValue(entity, data.LinkPropertyName);
                    }
                    
                    // The base filter is the main entity's filter when checking from the main
                    // entity, otherwise the check entity's filter.
                    Filter filter = data.CheckFromMain ? data.MainFilter : data.CheckFilter;
                    //主数据取值，进行条件检查逻辑
                    if (value != null && data.IsModify == false)
                    {
                        // An entity value is reduced to its key value before it is compared.
                        if (value is IEntity)
                            value = ((IEntity)value).GetEntityKey().Value;                     

                        filter = filter & Filter.Equal(data.CheckPropertyPath, value);

                    }
                    //主数据为关系字段传输，则使用key_value进行检查
                    if (linkValue != null && data.IsModify==false)
                    {
                        IEntityKey key = ((IEntity)linkValue).GetEntityKey();
                        string keyPropertyName = MetadataEngineFactory.Engine.GetObject<IPersistentEntityInfo>(key.EntityName).EntityKey.PropertyName;
                        if (data.CheckFromMain)
                        {
                            keyPropertyName = data.LinkPropertyName + "." + keyPropertyName;
                        }

                        filter = filter & Filter.Equal(keyPropertyName, key.Value);
                    }
                    else
                    {
                        //外行传输
                        if (entity.GetEntityKey() != null)
                        {
                            string keyPropertyName = MetadataEngineFactory.Engine.GetObject<IPersistentEntityInfo>(entity.GetTypeName()).EntityKey.PropertyName;

                            filter = filter & Filter.Equal(keyPropertyName, entity.GetEntityKey().Value);
                        }
                    }                    

                    // Modify checks are limited to the entity's own row by key.
                    if(data.IsModify)
                    {
                        if (entity.GetEntityKey() != null)
                        {
                            string keyPropertyName = MetadataEngineFactory.Engine.GetObject<IPersistentEntityInfo>(entity.GetTypeName()).EntityKey.PropertyName;

                            filter = filter & Filter.Equal(keyPropertyName, entity.GetEntityKey().Value);
                        }
                    }

                    Criteria ctx = new Criteria();
                    ctx.SetFilter(filter);
                    IEntityQuery queryObj = null;
                    if(data.CheckFromMain)
                    {
                        // The query targets either the main or the check entity, matching the
                        // filter chosen above.
                        queryObj = (IEntityQuery)ctx.ToQuery(data.MainEntityInfo, false, "default");
                    }
                    else
                    {
                        queryObj = (IEntityQuery)ctx.ToQuery(data.CheckEntityInfo, false, "default");
                    }                    
                    
                    queryList.Add(queryObj);
                    resultKeyList.Add(data.DataKey);
                }
                //处理count
                var commands = nativeQuery.CreateBatcherSqlCommands(queryList);

                // 基于每次是单条记录查询的假设, 性能优化
                if (commands.Length == 1)
                {

                    var command = commands[0];

                    var commandText = command.CommandText;

                    // 对已经拼接了批量查询SQL的语句处理, 通过数据源的特性来拆分
                    if(commandText.Contains(";"))
                    {
                        StringBuilder builder = new StringBuilder(2000);
                        foreach(var cmd in command.CommandText.Split(';'))
                        {
                            // Empty pieces, such as the one after a trailing ';', are skipped so
                            // they do not take up a result index.
                            if(string.IsNullOrWhiteSpace(cmd)) continue;

                            builder.Append("select Count(*) as row_count From(" + cmd + ") t_src");
                            builder.AppendLine(nativeQuery.MultipleQueriesSeparator); // 添加分隔符
                        }

                        command.CommandText = builder.ToString();
                    }
                    else // 单条sql语句处理方式
                    {
                        // One statement gives one result set, which goes to resultKeyList[0].
                        command.CommandText = "select Count(*) as row_count From(" + command.CommandText + ") t_src";
                    }

                    nativeQuery.ExecuteReader(command, reader =>
                    {
                        int resultIndex = 0;
                        do
                        {
                            if (reader.Read())
                            {
                                // Parsing the text form accepts both int and long count values.
                                results[resultKeyList[resultIndex++]] = int.Parse(reader.GetValue(0).ToString()) > 0;
                            }
                        }
                        while (reader.NextResult());
                    });
                }
                else // 原有结果集拼接方式, 验证结果集拼接是否存在, 如集成AOP的方法中存在调起另一个带结果集拼接的服务方法, 此种情况会触发结果集解析异常
                {
                    var count = commands.Length;
                    // Here each command is run on its own, and command i maps to resultKeyList[i].
                    for (var i = 0; i < count; i++)
                    {
                        var command = commands[i];
                        command.CommandText = "select Count(*) as row_count From(" + command.CommandText + ") t_src";
                        nativeQuery.ExecuteReader(commands[i], reader =>
                        {
                            if (reader.Read())
                            {
                                results[resultKeyList[i]] = int.Parse(reader.GetValue(0).ToString()) > 0;
                            }
                        });
                    }

                }
            }
        }


        /// <summary>
        /// 通过主键值列表检查是否有权操作
        /// </summary>
        /// <param name="key">主键值或KeyCriteria</param>
        /// <param name="throwOnFailure">检查不通过时，是否抛异常</param>
        /// <returns>true-表示有权操作</returns>
        private bool DemandExistRecordByKey(object key, bool throwOnFailure)
        {
            //在开启安全权限或忽略权限下
            if (InSafePermission)
                return true;

            // A bare key value is wrapped into a KeyCriteria so the permission condition can be
            // attached to it.
            KeyCriteria ctx = null;
            if (!(key is KeyCriteria))
            {
                ctx = KeyCriteria.FromValue(key);
            }
            else
            {
                ctx = key as KeyCriteria;
            }
            //组合权限过滤条件
            AppendPermissionCondition(ctx);

            IQuery q = ctx.ToQuery(EntityInfo, "default");
            // A missing record and a record filtered out by the permission condition both count as
            // no permission.
            if (!EntityServiceUtils.Exist(DataSourceName, q))
            {
                if (throwOnFailure)
                {
                    SessionContext sc = DataContextManager.SessionContext;
                    throw new VALRELIOPermissionException(PermissionErrorCode.HAS_NO_DATA_PERMISSION, sc.UserName);
                }
                else
                {
                    return false;
                }
            }
            return true;
        }
        #endregion
        #region 安全权限范围
        private bool InSafePermission
        {
            get
            {
                RequestContext requestContext = DataContextManager.RequestContext;
                Object count = requestContext.GetValue(SAFE_PERMISSION_SCOPE_COUNT);
                // A missing counter, or one at zero or below, means the request is outside any
                // safe scope.
                return count != null && (int)count > 0;
            }
        }
        /// <summary>
        /// 进入安全权限范围
        /// </summary>
        public override void EnterSafePermissionScope()
        {
            // Enters nest: each call adds one, and every call must be paired with
            // LeaveSafePermissionScope.
            RequestContext requestContext = DataContextManager.RequestContext;
            Object count = requestContext.GetValue(SAFE_PERMISSION_SCOPE_COUNT);
            if (count == null)
            {
                requestContext.SetValue(SAFE_PERMISSION_SCOPE_COUNT, 1);
            }
            else
            {
                int c = (int)count;
                c++;
                requestContext.SetValue(SAFE_PERMISSION_SCOPE_COUNT, c);
            }
        }

        /// <summary>
        /// 离开安全权限范围
        /// </summary>
        public override void LeaveSafePermissionScope()
        {
            RequestContext requestContext = DataContextManager.RequestContext;
            Object count = requestContext.GetValue(SAFE_PERMISSION_SCOPE_COUNT);
            // Leaving without a matching enter throws. Example: enter, enter gives 2, leave gives
            // 1, and the last leave removes the key.
            if (count == null)
            {
                throw new VALRELIOPermissionException(PermissionErrorCode.SAFE_PERMISSION_SCOPE_LEAVE_ERROR);
            }
            int c = (int)count;
            c--;
            if (c <= 0)
            {
                requestContext.Remove(SAFE_PERMISSION_SCOPE_COUNT);
            }
            else
            {
                requestContext.SetValue(SAFE_PERMISSION_SCOPE_COUNT, c);
            }
        }
        #endregion
    }
}
