/*
 * Adapts the shared database connection to OLE DB. It uses positional "?" placeholders, so the
 * order in which parameters are added must follow the placeholder order in the SQL.
 */
using System;
using System.Data.Common;
using System.Data.OleDb;

namespace econnect.sync
{
    public class ConnectionOleDb : ConnectionDatabase
    {
        public ConnectionOleDb(DataSourceDatabase dataSource, ISyncDelegate del)
            : base(dataSource, del)
        {
        }

        protected override DbConnection CreateConnection(string source)
        {
            return new OleDbConnection(source);
        }

        protected override DbParameter CreateParameter(string name, object value)
        {
            // Names carry no prefix, since OLE DB matches "?" by position. Null becomes
            // DBNull.Value so that SQL NULL is bound.
            if (value == null)
                return new OleDbParameter(name, DBNull.Value);
            return new OleDbParameter(name, value);
        }

        protected override string PrepareFieldForParameter(string field)
        {
            return "?";
        }
    }
}
