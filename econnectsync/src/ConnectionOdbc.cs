/*
 * Adapts the shared database connection to ODBC. ODBC binds "?" placeholders by position, so
 * parameters must be added in the same order as their placeholders appear in the SQL; the "@name"
 * names do not drive the binding.
 */
using System;
using System.Data.Common;
using System.Data.Odbc;

namespace econnect.sync
{
    public class ConnectionOdbc : ConnectionDatabase
    {
        public ConnectionOdbc(DataSourceDatabase dataSource, ISyncDelegate del)
            : base(dataSource, del)
        {
        }

        protected override DbConnection CreateConnection(string source)
        {
            return new OdbcConnection(source);
        }

        protected override DbParameter CreateParameter(string name, object value)
        {
            if (value == null)
                return new OdbcParameter("@" + name, DBNull.Value);
            return new OdbcParameter("@" + name, value);
        }

        protected override string PrepareFieldForParameter(string field)
        {
            // Every field maps to the same "?" mark, so the field name is not used here.
            return "?";
        }
    }
}
