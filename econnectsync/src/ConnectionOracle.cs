/*
 * Adapts the shared database connection to Oracle. It uses ":name" placeholders, with parameter
 * names given without the colon, and reads the current date from the database.
 */
using System;
using System.Data.Common;
using Oracle.ManagedDataAccess.Client;

namespace econnect.sync
{
    public class ConnectionOracle : ConnectionDatabase
    {
        public ConnectionOracle(DataSourceDatabase dataSource, ISyncDelegate del)
            : base(dataSource, del)
        {
        }

        protected override DbConnection CreateConnection(string source)
        {
            return new OracleConnection(source);
        }

        /// <summary>
        /// The parameter name has no colon, while PrepareFieldForParameter adds one in the SQL
        /// text. Null is sent as DBNull.Value.
        /// </summary>
        protected override DbParameter CreateParameter(string name, object value)
        {
            if (value == null)
                return new OracleParameter(name, DBNull.Value);
            return new OracleParameter(name, value);
        }

        protected override string PrepareFieldForParameter(string field)
        {
            return ":" + field;
        }

        /// <summary>
        /// Queries sysdate through the one-row dual table. If no row is read, DateTime.MinValue is
        /// returned.
        /// </summary>
        public override DateTime GetCurrentDateTime()
        {
            using (var cmd = mConnection.CreateCommand())
            {
                cmd.CommandText = "SELECT sysdate from dual";
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                        return reader.GetDateTime(0);
                }
            }

            return DateTime.MinValue;
        }
    }
}
