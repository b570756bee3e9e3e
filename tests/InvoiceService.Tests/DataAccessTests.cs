using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace InvoiceService.Tests
{
    public class DataAccessTests
    {
        [Fact]
        public void GetDataSetSendsEachFullGroupAsOneParameter()
        {
            using (StandIns standIns = new StandIns())
            {
                DbCommand command = null;
                // The trailing "@flag" has no type, value or direction after it, so it must not
                // reach the call, and true must arrive as "True".
                DataSet result = new DataAccess().GetDataSet("usp_Invoice", ref command,
                    "@BookingId", SqlDbType.VarChar, "B-1", ParameterDirection.Input,
                    "@Active", SqlDbType.VarChar, true, ParameterDirection.Input,
                    "@ChequeNo", SqlDbType.VarChar, null, ParameterDirection.Input,
                    "@flag");

                Assert.Empty(result.Tables);
                JObject call = standIns.Calls().Single();
                Assert.Equal("usp_Invoice", (string)call["procedure"]);
                Assert.Equal("{\"@BookingId\":\"B-1\",\"@Active\":\"True\",\"@ChequeNo\":null}",
                    call["parameters"].ToString(Formatting.None));
            }

            // With the database gone, its own error comes through.
            SqlConnection.ClearAllPools();
            DbCommand unsent = null;
            Assert.Throws<SqlException>(() => new DataAccess().GetDataSet("usp_Invoice", ref unsent));
        }
    }
}
