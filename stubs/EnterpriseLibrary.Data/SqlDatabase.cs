// Replacement for Enterprise Library's SqlDatabase (package EnterpriseLibrary.Data, not served here):
// only the members that DataAccess calls, doing the work through System.Data.SqlClient.
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace Microsoft.Practices.EnterpriseLibrary.Data.Sql
{
    public class SqlDatabase
    {
        private readonly string connectionString;

        public SqlDatabase(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>
        /// Unlike Enterprise Library, which rejects a null or empty procedure name with an
        /// ArgumentException, this stub passes any name on to SqlCommand.
        /// </summary>
        public DbCommand GetStoredProcCommand(string storedProcedureName)
        {
            return new SqlCommand(storedProcedureName) { CommandType = CommandType.StoredProcedure };
        }

        public void AddParameter(DbCommand command, string name, SqlDbType dbType, ParameterDirection direction,
            string sourceColumn, DataRowVersion sourceVersion, object value)
        {
            command.Parameters.Add(new SqlParameter(name, dbType)
            {
                Direction = direction,
                SourceColumn = sourceColumn,
                SourceVersion = sourceVersion,
                Value = value ?? DBNull.Value
            });
        }

        public DataSet ExecuteDataSet(DbCommand command)
        {
            DataSet dataSet = new DataSet();
            using (SqlConnection connection = new SqlConnection(this.connectionString))
            {
                connection.Open();
                command.Connection = connection;
                new SqlDataAdapter((SqlCommand)command).Fill(dataSet);
            }
            return dataSet;
        }
    }
}
