// 替身（stand-in）：VALRELIO 平台的实体服务与数据源部分（VALRELIO.Runtime.EntityService.*），数据库工作交给 SQLite。
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.Sqlite;
using VALRELIO.Runtime.EntityService.Entity;
using VALRELIO.Runtime.EntityService.Query;

namespace VALRELIO.Runtime.EntityService.Query
{
    public interface IQuery
    {
        string Sql { get; }

        IDictionary<string, object> Parameters { get; }
    }

    public interface IEntityQuery : IQuery
    {
    }

    /// <summary>
    /// 原生查询
    /// </summary>
    public interface INativeQuery
    {
        string MultipleQueriesSeparator { get; }

        /// <summary>
        /// 把多个查询放进一个命令，以分隔符分开
        /// </summary>
        IDbCommand[] CreateBatcherSqlCommands(IList<IEntityQuery> queries);

        void ExecuteReader(IDbCommand command, Action<IDataReader> read);
    }
}

namespace VALRELIO.Runtime.EntityService.Entity
{
    public interface IEntitySessionFactory
    {
        EntitySession GetSession();
    }

    /// <summary>
    /// 会话工厂：每个数据源一个内存 SQLite 数据库（共享缓存），在进程内保持打开
    /// </summary>
    public class EntitySessionFactory : IEntitySessionFactory
    {
        private static readonly ConcurrentDictionary<string, IEntitySessionFactory> _factories = new ConcurrentDictionary<string, IEntitySessionFactory>();
        private readonly EntitySession _session;

        private EntitySessionFactory(string dataSourceName)
        {
            var connection = new SqliteConnection("Data Source=" + dataSourceName + ";Mode=Memory;Cache=Shared");
            connection.Open();
            _session = new EntitySession(connection);
        }

        public static IEntitySessionFactory GetSessionFactory(string dataSourceName, bool create)
        {
            return _factories.GetOrAdd(dataSourceName, n => new EntitySessionFactory(n));
        }

        public EntitySession GetSession()
        {
            return _session;
        }
    }

    /// <summary>
    /// 数据源上的会话
    /// </summary>
    public class EntitySession : INativeQuery
    {
        private readonly SqliteConnection _connection;

        internal EntitySession(SqliteConnection connection)
        {
            _connection = connection;
        }

        public string MultipleQueriesSeparator
        {
            get { return ";"; }
        }

        public IDbCommand[] CreateBatcherSqlCommands(IList<IEntityQuery> queries)
        {
            var command = CreateCommand(string.Join(MultipleQueriesSeparator, queries.Select(q => q.Sql)), queries.SelectMany(q => q.Parameters));
            return new IDbCommand[] { command };
        }

        public void ExecuteReader(IDbCommand command, Action<IDataReader> read)
        {
            using (var reader = command.ExecuteReader())
            {
                read(reader);
            }
        }

        /// <summary>
        /// 执行 SQL（宿主用它建表、插入数据）
        /// </summary>
        public int ExecuteNonQuery(string sql)
        {
            using (var command = CreateCommand(sql, new KeyValuePair<string, object>[0]))
            {
                return command.ExecuteNonQuery();
            }
        }

        internal bool Exists(IQuery query)
        {
            using (var command = CreateCommand("SELECT EXISTS(" + query.Sql + ")", query.Parameters))
            {
                return Convert.ToInt64(command.ExecuteScalar()) == 1;
            }
        }

        private SqliteCommand CreateCommand(string sql, IEnumerable<KeyValuePair<string, object>> parameters)
        {
            var command = _connection.CreateCommand();
            command.CommandText = sql;
            foreach (var parameter in parameters)
            {
                command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
            }
            return command;
        }
    }
}

namespace VALRELIO.Runtime.EntityService
{
    public static class EntityServiceUtils
    {
        /// <summary>
        /// 查询在数据源上是否有记录
        /// </summary>
        public static bool Exist(string dataSourceName, IQuery query)
        {
            return EntitySessionFactory.GetSessionFactory(dataSourceName, true).GetSession().Exists(query);
        }
    }
}
