// Stand-in for System.Data.SqlServerCe.SqlCeConnection (Microsoft SQL Server Compact 4.0).
// Without the SQL CE engine no file can be opened: Open and every command throw NotSupportedException,
// naming the file that was asked for.
using System.Data.Common;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// A connection that keeps its connection string and state but cannot reach a database.
    /// </summary>
    public sealed class SqlCeConnection : DbConnection
    {
        private string _connectionString = string.Empty;

        public override string ConnectionString
        {
            get { return _connectionString; }
            set { _connectionString = value ?? string.Empty; }
        }

        /// <summary>
        /// The file named by the DataSource (or Data Source) key of the connection string.
        /// </summary>
        public override string DataSource
        {
            get
            {
                var builder = new DbConnectionStringBuilder { ConnectionString = _connectionString };
                object value;
                if (builder.TryGetValue("DataSource", out value) || builder.TryGetValue("Data Source", out value))
                {
                    return Convert.ToString(value);
                }
                return string.Empty;
            }
        }

        public override string Database
        {
            get { return string.Empty; }
        }

        public override string ServerVersion
        {
            get { return "4.0 (stand-in, no engine)"; }
        }

        public override ConnectionState State
        {
            get { return ConnectionState.Closed; }
        }

        public override void Open()
        {
            throw NoEngine();
        }

        public override void Close()
        {
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw NoEngine();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            throw NoEngine();
        }

        protected override DbCommand CreateDbCommand()
        {
            throw NoEngine();
        }

        private NotSupportedException NoEngine()
        {
            return new NotSupportedException(
                "SQL Server Compact is not installed on this machine; cannot open '" + DataSource + "'.");
        }
    }
}
