/*
 * Adapts the shared database connection to SQL Server. It uses "@name" parameters, and after
 * opening it sets the session date format so that text dates are read in year-month-day order. The
 * current time comes from GETDATE().
 */
using System;
using System.Data.Common;
using System.Data.SqlClient;

namespace econnect.sync
{
    public class ConnectionSqlServer : ConnectionDatabase
    {
        public ConnectionSqlServer(DataSourceDatabase dataSource, ISyncDelegate del)
            : base(dataSource, del)
        {
        }

        protected override DbConnection CreateConnection(string source)
        {
            return new SqlConnection(source);
        }

        protected override DbParameter CreateParameter(string name, object value)
        {
            if (value == null)
                return new SqlParameter("@" + name, DBNull.Value);
            return new SqlParameter("@" + name, value);
        }

        protected override string PrepareFieldForParameter(string field)
        {
            return "@" + field;
        }

        /// <summary>
        /// SET DATEFORMAT applies to this session only, so it must run after every open. If it
        /// fails, the error goes to Delegate and Open still returns the base result.
        /// </summary>
        public override bool Open(string source)
        {
            var res = base.Open(source);
            if (res)
            {
                try
                {
                    using (var cmd = mConnection.CreateCommand())
                    {
                        cmd.CommandText = @"SET DATEFORMAT ymd";
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception e)
                {
                    Delegate?.OnException(e);
                }
            }

            return res;
        }

        /// <summary>
        /// GETDATE() returns the server's local time, not UTC. If no row is read, DateTime.MinValue
        /// is returned.
        /// </summary>
        public override DateTime GetCurrentDateTime()
        {
            using (var cmd = mConnection.CreateCommand())
            {
                cmd.CommandText = "SELECT GETDATE()";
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
