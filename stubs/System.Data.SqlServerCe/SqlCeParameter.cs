// Stand-in for System.Data.SqlServerCe.SqlCeParameter (Microsoft SQL Server Compact 4.0): a plain
// name/value parameter, as SqlServerCeDatabaseVersionManager builds them.
using System.Data.Common;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// A parameter holding a name and a value.
    /// </summary>
    public sealed class SqlCeParameter : DbParameter
    {
        public SqlCeParameter()
        {
            DbType = DbType.Object;
            Direction = ParameterDirection.Input;
            ParameterName = string.Empty;
            SourceColumn = string.Empty;
        }

        public SqlCeParameter(string parameterName, object value)
            : this()
        {
            ParameterName = parameterName;
            Value = value;
        }

        public override DbType DbType { get; set; }

        public override ParameterDirection Direction { get; set; }

        public override bool IsNullable { get; set; }

        public override string ParameterName { get; set; }

        public override int Size { get; set; }

        public override string SourceColumn { get; set; }

        public override bool SourceColumnNullMapping { get; set; }

        public override object Value { get; set; }

        public override void ResetDbType()
        {
            DbType = DbType.Object;
        }
    }
}
