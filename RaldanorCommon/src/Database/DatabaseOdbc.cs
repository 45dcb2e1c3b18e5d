/*
 * Implements the base wrapper for ODBC, taking only a full connection string and returning it
 * unchanged from GetConnectionString. One OdbcConnection, created unopened, backs every command
 * and transaction, and Open assigns the string just before opening. Unlike the Firebird and MySQL
 * wrappers, a command made with a null transaction gets no transaction.
 */
using System.Data;
using System.Data.Odbc;

namespace Raldanor.Common.Database
{
    public class DatabaseOdbc : DatabaseBase
    {
        #region class-members
        private OdbcConnection _conn;
        #endregion

        #region constructors

        /// <summary>
        /// The only constructor, so the connection string must carry every setting; nothing is
        /// composed from parts.
        /// </summary>
        public DatabaseOdbc(string connectionString)
            : base(connectionString)
        {
            this._conn = new OdbcConnection();
        }
        #endregion

        #region member-methods
        public override string GetDateFormat()
        {
            return "yyyy-MM-dd";
        }

        public override string GetTimeFormat()
        {
            return "HH:mm:ss";
        }

        public override string GetDateTimeFormat()
        {
            return GetDateFormat() + " " + GetTimeFormat();
        }

        /// <summary>
        /// No fallback: an empty string here reaches OdbcConnection.Open as is.
        /// </summary>
        public override string GetConnectionString()
        {
            return _connectionString;
        }

        public override void Open()
        {
            _conn.ConnectionString = GetConnectionString();
            _conn.Open();
        }

        public override void Close()
        {
            _conn.Close();
        }

        public override ConnectionState GetState()
        {
            return _conn.State;
        }

        public override IDbTransaction BeginTransaction()
        {
            return _conn.BeginTransaction();
        }

        public override IDbTransaction BeginTransaction(System.Data.IsolationLevel isolationLevel)
        {
            return _conn.BeginTransaction(isolationLevel);
        }

        public override IDbCommand CreateCommand()
        {
            return _conn.CreateCommand();
        }

        /// <summary>
        /// Bound to the shared connection with no transaction.
        /// </summary>
        public override IDbCommand CreateCommand(string commandText)
        {
            return new OdbcCommand(commandText, _conn);
        }

        public override IDbCommand CreateCommand(string commandText, IDbTransaction transaction)
        {
            // Uses the caller's transaction as given, and none when there is none. A transaction
            // of another type throws InvalidCastException.
            return new OdbcCommand(commandText, _conn, (OdbcTransaction)transaction);
        }

        /// <summary>
        /// Reports empty without querying the data source.
        /// </summary>
        public override bool IsEmptyDatabase()
        {
            return true;
        }

        public override void CreateTables()
        {

        }

        #endregion

    }
}
