/*
 * Adapts the shared database connection to MySQL. It creates MySqlConnection objects, names
 * parameters "@name" to match the placeholders written into the SQL, and reads the server clock.
 */
using System;
using System.Data.Common;
using MySql.Data.MySqlClient;

namespace econnect.sync
{
    public class ConnectionMySql : ConnectionDatabase
    {
        public ConnectionMySql(DataSourceDatabase dataSource, ISyncDelegate del)
            : base(dataSource, del)
        {
        }

        protected override DbConnection CreateConnection(string source)
        {
            return new MySqlConnection(source);
        }
        
        protected override DbParameter CreateParameter(string name, object value)
        {
            // A null value is sent as DBNull.Value so that the provider binds SQL NULL. The "@"
            // prefix matches PrepareFieldForParameter.
            if (value == null)
                return new MySqlParameter("@" + name, DBNull.Value);
            return new MySqlParameter("@" + name, value);
        }

        protected override string PrepareFieldForParameter(string field)
        {
            return "@" + field;
        }

        /// <summary>
        /// Uses mConnection, which must already be open. If no row comes back, DateTime.MinValue is
        /// returned.
        /// </summary>
        public override DateTime GetCurrentDateTime()
        {
            using (var cmd = mConnection.CreateCommand())
            {
                cmd.CommandText = "SELECT CURRENT_TIMESTAMP";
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
