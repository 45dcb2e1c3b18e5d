/*
 * Supplies the Firebird side of the shared database connection. It opens FbConnection objects from
 * a connection string and builds parameters named with an "@" prefix that matches the placeholders
 * from PrepareFieldForParameter. It also reads the server clock.
 */
namespace econnect.sync
{
    using FirebirdSql.Data.FirebirdClient;
    using System;
    using System.Data.Common;

    public class ConnectionFirebird : ConnectionDatabase
    {
        #region Constructor

        public ConnectionFirebird(DataSourceDatabase dataSource, ISyncDelegate del)
            : base(dataSource, del)
        {
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Connection
        /// </summary>
        protected override DbConnection CreateConnection(string source)
        {
            return new FbConnection(source);
        }

        /// <summary>
        /// Null values become DBNull.Value so the provider sends SQL NULL. The "@" prefix must
        /// match the name that PrepareFieldForParameter puts into the query text.
        /// </summary>
        protected override DbParameter CreateParameter(string name, object value)
        {
            if (value == null)
            {
                return new FbParameter("@" + name, DBNull.Value);
            }
            else
            {
                return new FbParameter("@" + name, value);
            }
        }

        protected override string PrepareFieldForParameter(string field)
        {
            return "@" + field;
        }

        public override DateTime GetCurrentDateTime()
        {
            using (DbCommand dbCmd = mConnection.CreateCommand())
            {
                // rdb$database is Firebird's one-row system table, so this query yields a single
                // server timestamp.
                dbCmd.CommandText = "select current_timestamp from rdb$database";
                using (DbDataReader dr = dbCmd.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        return dr.GetDateTime(0);
                    }
                }
            }
            // Reached only when the reader returns no row, so the caller gets DateTime.MinValue
            // instead of an exception.
            return DateTime.MinValue;
        }

        #endregion
    }
}
