// Stand-in for System.Data.SqlServerCe.SqlCeProviderFactory (Microsoft SQL Server Compact 4.0).
// There is no SQL CE engine here: the connections it makes cannot open any file, so a caller probing
// a file (DatabaseChecker on a SqlServerCeDatabaseFactory) always learns "not a SQL CE database".
using System.Data.Common;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// Makes SQL CE connections and parameters. Only the members SpiroConnect calls are provided;
    /// the others keep the DbProviderFactory defaults (null).
    /// </summary>
    public sealed class SqlCeProviderFactory : DbProviderFactory
    {
        public override DbConnection CreateConnection()
        {
            return new SqlCeConnection();
        }

        public override DbParameter CreateParameter()
        {
            return new SqlCeParameter();
        }
    }
}
