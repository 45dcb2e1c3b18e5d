// Stand-in for the Oracle client (Oracle.ManagedDataAccess), which can't run here: no Oracle
// client or server is available. It holds only what ConnectionOracle calls, and opening a
// connection always fails with a clear message.
using System;
using System.Data;
using System.Data.Common;

namespace Oracle.ManagedDataAccess.Client
{
    public class OracleConnection : DbConnection
    {
        public OracleConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString { get; set; }

        public override string Database => string.Empty;

        public override string DataSource => string.Empty;

        public override string ServerVersion => string.Empty;

        public override ConnectionState State => ConnectionState.Closed;

        public override void Open()
        {
            throw new NotSupportedException("The Oracle client is not available: this build holds a stand-in that cannot connect to Oracle.");
        }

        public override void Close()
        {
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            throw new NotSupportedException();
        }

        protected override DbCommand CreateDbCommand()
        {
            throw new NotSupportedException();
        }
    }
}
