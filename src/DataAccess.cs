/*
 * Runs a named stored procedure and returns its result as a DataSet. GetDataSet asks
 * GetStoreProcCommand for a command. That method first replaces the shared SqlDatabase field with
 * one built from the configured connection string, then adds the parameters through
 * BuildSqlParameterArray. GetDataSet then executes through that same field, so the command must be
 * built before execution.
 */
using Microsoft.Practices.EnterpriseLibrary.Data.Sql;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System;


namespace InvoiceService
{
    public class DataAccess
    {
        /// <summary>
        /// Null until the first call; every GetDataSet call swaps in a fresh instance.
        /// </summary>
        private SqlDatabase sqlDatabase = null;

        public DataSet GetDataSet(string storeProcedureName, ref DbCommand dbCommand, params object[] nameTypeValue)
        {
            // Assigning the ref argument here hands the caller this same command, which is
            // disposed once the block exits.
            using (dbCommand = GetStoreProcCommand(storeProcedureName, nameTypeValue))
            {
                try
                {
                    return this.sqlDatabase.ExecuteDataSet(dbCommand);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    // The connection is closed here only when the command got one and it is still open.
                    if (dbCommand.Connection != null && dbCommand.Connection.State == ConnectionState.Open)
                    {
                        dbCommand.Connection.Close();
                        dbCommand.Connection.Dispose();
                    }
                }
            }
        }

        private DbCommand GetStoreProcCommand(string storedProcedureName, object[] nameTypeValue)
        {
            this.sqlDatabase = new SqlDatabase(this.GetConnectionString());

            DbCommand dbCommand = this.sqlDatabase.GetStoredProcCommand(storedProcedureName);
            // Zero lets the procedure run with no time limit.
            dbCommand.CommandTimeout = 0;
            this.BuildSqlParameterArray(this.sqlDatabase, ref dbCommand, nameTypeValue);

            return dbCommand;
        }

        private void BuildSqlParameterArray(SqlDatabase sqlDatabase, ref DbCommand dbCommand, params object[] nameTypeValue)
        {

            // Items come in name, type, value, direction groups, and any trailing items short of a
            // full group are ignored, so 10 items give 2 parameters.
            int count = nameTypeValue.Length / 4;

            for (int i = 0, j = 0; i < count; i++, j += 4)
            {
                sqlDatabase.AddParameter(dbCommand, (string)nameTypeValue[j],
                     (System.Data.SqlDbType)nameTypeValue[j + 1], (ParameterDirection)nameTypeValue[j + 3],
                     string.Empty, System.Data.DataRowVersion.Default, nameTypeValue[j + 2]);
            }
        }

        private string GetConnectionString()
        {
            return ConfigurationManager.ConnectionStrings["godrejcpmsConnectionString"].ConnectionString;
        }
    }
}
