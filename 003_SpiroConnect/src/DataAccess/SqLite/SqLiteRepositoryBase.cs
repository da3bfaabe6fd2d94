/*
 * Gives each SQLite repository the pieces its queries share: a provider factory, connections bound
 * to one database file, parameter creation, a plain query runner and the last inserted row id.
 * Connections are handed out unopened, and the caller opens, closes and disposes them. A single
 * base instance serves one file for its whole life, because the path is fixed in the constructor.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;

namespace SpiroConnect.DataAccess.SqLite
{
    public class SqLiteRepositoryBase
    {
        readonly string _databaseFilePath;

        public SqLiteRepositoryBase(string databaseFilePath)
        {
            _databaseFilePath = databaseFilePath;
            Factory = new SQLiteFactory();
        }

        /// <summary>
        /// ParseViaFramework makes SQLiteConnection parse the connection string with the
        /// framework's standard parser. DbConnectionStringBuilder quotes the path when it contains
        /// characters such as ';'. Returns null only when the factory gives no connection.
        /// </summary>
        public DbConnection CreateConnection()
        {
            var conn = Factory.CreateConnection();
            if (conn is SQLiteConnection)
            {
                ((SQLiteConnection) conn).ParseViaFramework = true;
            }
            if (conn != null)
            {
                var builder = new DbConnectionStringBuilder();
                builder["DataSource"] = _databaseFilePath;
                conn.ConnectionString = builder.ConnectionString;
                return conn;
            }
            return null;
        }

        public DbParameter CreateParameter(string paramName, object paramValue)
        {
            var param = Factory.CreateParameter();
            if (param != null)
            {
                param.ParameterName = paramName;
                param.Value = paramValue;
                return param;
            }
            return null;
        }

        /// <summary>
        /// The connection is not opened explicitly, because Fill opens a closed connection and
        /// closes it again. Returns an empty table when the adapter is null.
        /// </summary>
        protected virtual DataTable SqlExecQuery(string sql)
        {
            var dt = new DataTable();

            using (var connection = CreateConnection())
            {
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = sql;
                    using (var da = Factory.CreateDataAdapter())
                    {
                        if (da != null)
                        {
                            da.SelectCommand = cmd;
                            da.Fill(dt);
                        }
                    }
                }
            }

            return dt;
        }

        /// <summary>
        /// Must be given the connection that performed the INSERT while it is still open, since
        /// SQLite tracks the last rowid per connection. Returns 0 when the scalar is null or
        /// DBNull.
        /// </summary>
        protected ulong GetLastAutoId(DbConnection dbConn)
        {
            ulong num = 0;
            using (var cmd = dbConn.CreateCommand())
            {
                cmd.CommandText = "SELECT last_insert_rowid()";
                var insertId = cmd.ExecuteScalar();
                if (insertId != null && insertId != DBNull.Value)
                {
                    num = Convert.ToUInt64(insertId);
                }
            }
            return num;
        }

        /// <summary>
        /// Shared with derived repositories, which use it to create data adapters and command
        /// builders.
        /// </summary>
        protected DbProviderFactory Factory;
    }
}
