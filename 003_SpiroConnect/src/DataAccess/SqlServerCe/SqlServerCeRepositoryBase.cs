/*
 * Gives derived repositories SQL Server Compact connections, parameters and small query helpers.
 * It holds the database file path and an SqlCe provider factory, and each call builds fresh
 * ADO.NET objects from them, so subclasses work with the generic Db types.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlServerCe;


namespace SpiroConnect.DataAccess.SqlServerCe
{
	public class SqlServerCeRepositoryBase
	{
		private readonly string _databaseFilePath;

		protected DbProviderFactory Factory;

		public SqlServerCeRepositoryBase(string databaseFilePath)
		{
			_databaseFilePath = databaseFilePath;
			Factory = new SqlCeProviderFactory();
		}

		public DbConnection CreateConnection()
		{
			DbConnection sqlConnection = Factory.CreateConnection();
			if (sqlConnection != null)
			{
				// Returns an unopened connection that caps the database file at 4091 MB. It
				// returns null only if the factory creates no connection.
				sqlConnection.ConnectionString = "Max Database Size=4091; DataSource=" + _databaseFilePath;
				return sqlConnection;
			}

			return null;
		}

		public DbParameter CreateParameter(string paramName, object paramValue)
		{
			// The parameter has no explicit DbType, so the provider infers the type from the
			// value.
			DbParameter dbParameter = Factory.CreateParameter();
			if (dbParameter != null)
			{
				dbParameter.ParameterName = paramName;
				dbParameter.Value = paramValue;
				return dbParameter;
			}

			return null;
		}

		virtual protected DataTable SqlExecQuery(string sql)
		{
			// Fill opens and closes the connection itself.
			DataTable dtbl = new DataTable();

			using (DbConnection dbConn = CreateConnection())
			{
				using (DbCommand dbCmd = dbConn.CreateCommand())
				{
					dbCmd.CommandText = sql;

					using (DbDataAdapter dataAdapter = Factory.CreateDataAdapter())
					{
						if (dataAdapter != null)
						{
							dataAdapter.SelectCommand = dbCmd;
							dataAdapter.Fill(dtbl);
						}
					}
				}
			}

			return dtbl;
		}

		/// <summary>
		/// Must be called on the same open connection right after an insert. It returns 0 when the
		/// query yields null or DBNull.
		/// </summary>
		protected ulong GetLastAutoId(DbConnection dbConn)
		{
			ulong lastId = 0;
			using (DbCommand dbCommand = dbConn.CreateCommand())
			{
				//@@IDENTITY - Identity of last insert, across all scopes.
				//SCOPE_IDENTITY - Identity value of last insert, only in current scope.
				//IDENT_CURRENT - Identity value for the given table, across all scopes.

				dbCommand.CommandText = "SELECT @@IDENTITY";

				object value = dbCommand.ExecuteScalar();
				if (value != null && value != DBNull.Value)
				{
					lastId = Convert.ToUInt64(value);
				}
			}

			return lastId;
		}
	}
}
