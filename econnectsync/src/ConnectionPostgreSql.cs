/*
 * Adapts the shared database connection to PostgreSQL through Npgsql. It uses ":name" placeholders
 * and reads now() as the current server time.
 */
using System;
using System.Data.Common;
using Npgsql;

namespace econnect.sync
{
    public class ConnectionPostgreSql : ConnectionDatabase
    {
        public ConnectionPostgreSql(DataSourceDatabase dataSource, ISyncDelegate del)
            : base(dataSource, del)
        {
        }

        protected override DbConnection CreateConnection(string source)
        {
            return new NpgsqlConnection(source);
        }

        protected override DbParameter CreateParameter(string name, object value)
        {
            // Null is bound as DBNull.Value so that the server receives SQL NULL.
            if (value == null)
                return new NpgsqlParameter(name, DBNull.Value);
            // A string goes untyped so the server infers its type, as {LastModified} against a
            // timestamp column.
            if (value is string)
                return new NpgsqlParameter(name, NpgsqlTypes.NpgsqlDbType.Unknown) { Value = value };
            // Non-string values let Npgsql pick the database type from the CLR type of the value.
            return new NpgsqlParameter(name, value);
        }

        protected override string PrepareFieldForParameter(string field)
        {
            return ":" + field;
        }

        /// <summary>
        /// Requires mConnection to be open. If no row is returned, DateTime.MinValue is returned.
        /// </summary>
        public override DateTime GetCurrentDateTime()
        {
            using (var cmd = mConnection.CreateCommand())
            {
                cmd.CommandText = "SELECT now()";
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
