using System;
using System.Threading;
using System.Threading.Tasks;
using MySqlConnector;

namespace WebPortal.Services
{
    /// <summary>
    /// Connections to the client databases (each named by its client id) and to the xLab database,
    /// from the connection string in the WEBPORTAL_DB environment variable.
    /// </summary>
    public class ApiDb
    {
        readonly string m_connectionString =
            Environment.GetEnvironmentVariable("WEBPORTAL_DB") ?? "Server=localhost;User ID=webportal;Password=webportal";

        MySqlConnection ConnectionTo(string database_)
        {
            return new MySqlConnection(new MySqlConnectionStringBuilder(m_connectionString) { Database = database_ }.ConnectionString);
        }

        public MySqlConnection Client(string clientId_) => ConnectionTo(clientId_);

        public MySqlConnection xLab => ConnectionTo("xlab");

        /// <summary>
        /// Runs the work in a transaction on the client's database; null when it committed, else the exception.
        /// </summary>
        public async Task<Exception> ClientTransaction(string clientId_, Func<MySqlConnection, MySqlTransaction, CancellationToken, Task> work_, CancellationToken ct_ = default)
        {
            using (var db = Client(clientId_))
            {
                await db.OpenAsync(ct_);
                using (var txn = await db.BeginTransactionAsync(ct_))
                {
                    try
                    {
                        await work_(db, txn, ct_);
                        await txn.CommitAsync(ct_);
                        return null;
                    }
                    catch (Exception ex)
                    {
                        await txn.RollbackAsync();
                        return ex;
                    }
                }
            }
        }
    }
}
