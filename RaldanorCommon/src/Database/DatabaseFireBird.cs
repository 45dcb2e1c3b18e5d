/*
 * Implements the base wrapper for Firebird with one FbConnection, created unopened in every
 * constructor and shared by all commands and transactions. The connection string is either the one
 * passed in or one composed from host, port, user, password and database name, and Open assigns it
 * just before opening. CreateDatabase and DropDatabase call the static FbConnection methods with
 * the same string, so they do not use _conn. The blob helpers bind a byte array as a binary
 * parameter named @IMG in an update built through CreateCommand.
 */
using System;
using System.Data;
using FirebirdSql.Data.FirebirdClient;

namespace Raldanor.Common.Database
{
    public class DatabaseFireBird : DatabaseBase
    {
        #region class-members
        /// <summary>
        /// The single connection behind every command and transaction this object hands out.
        /// </summary>
        private FbConnection _conn;

        private string _host = String.Empty;
        private int _port = 3050;
        private string _user = String.Empty;
        private string _password = String.Empty;
        private string _name = String.Empty;
        #endregion

        #region constructors
        public DatabaseFireBird(string host, string user, string password, string name)
        {
            // 3050 is the default port.
            PrivateContructor(host, 3050, user, password, name);
        }

        public DatabaseFireBird(string host, int port, string user, string password, string name)
        {
            PrivateContructor(host, port, user, password, name);
        }

        /// <summary>
        /// Host, user and other fields stay empty, so GetConnectionString returns this string
        /// unless it is empty.
        /// </summary>
        public DatabaseFireBird(string connectionString)
            : base(connectionString)
        {
            this._conn = new FbConnection();
        }

        private void PrivateContructor(string host, int port, string user, string password, string name)
        {
            _host = host;
            _port = port;
            _user = user;
            _password = password;
            _name = name;
            this._conn = new FbConnection();
        }
        #endregion

        #region member-methods
        /// <summary>
        /// Works on the database named in the connection string and needs no prior Open.
        /// </summary>
        public void CreateDatabase()
        {
            FbConnection.CreateDatabase(GetConnectionString());
        }

        public void DropDatabase()
        {
            FbConnection.DropDatabase(GetConnectionString());
        }

        public override string GetDateFormat()
        {
            return "yyyy-MM-dd";
        }

        public override string GetTimeFormat()
        {
            return "HH:mm:ss";
        }

        /// <summary>
        /// Gives "yyyy-MM-dd HH:mm:ss", the pattern used by ParseDateTimeToSQL.
        /// </summary>
        public override string GetDateTimeFormat()
        {
            return GetDateFormat() + " " + GetTimeFormat();
        }

        /// <summary>
        /// Placeholders map in order: {0} user, {1} password, {2} database name, {3} host and {4}
        /// port.
        /// </summary>
        public override string GetConnectionString()
        {
            if (_connectionString != String.Empty)
            {
                return _connectionString;
            }
            // UTF8 is the connection charset.
            return string.Format("User ID={0};Password={1};Database={2}; DataSource={3};Port={4};Charset=UTF8;",
                      _user, _password, _name, _host, _port);
        }

        /// <summary>
        /// The string is reassigned on every Open; FbConnection allows this only while the
        /// connection is closed.
        /// </summary>
        public override void Open()
        {
            this._conn.ConnectionString = GetConnectionString();
            this._conn.Open();
        }

        public override void Close()
        {
            this._conn.Close();
        }

        public override ConnectionState GetState()
        {
            return this._conn.State;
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
        /// The command is bound to the shared connection with no transaction set.
        /// </summary>
        public override IDbCommand CreateCommand(string commandText)
        {
            FbCommand command = new FbCommand(commandText);
            command.Connection = _conn;
            return command;
        }

        public override IDbCommand CreateCommand(string commandText, IDbTransaction transaction)
        {
            FbCommand command = new FbCommand(commandText);
            FbTransaction trans = (FbTransaction)transaction;
            // A caller's transaction is used as given; without one, a new one is started on the
            // connection, and it is not returned to the caller to commit.
            if (trans == null)
                trans = _conn.BeginTransaction(); //hack, dont remove it
            command.Connection = _conn;
            command.Transaction = trans;
            return command;
        }

        /// <summary>
        /// Reports empty without querying the database.
        /// </summary>
        public override bool IsEmptyDatabase()
        {
            return true;
        }
        /// <summary>
        /// Creates nothing; no schema is defined for Firebird here.
        /// </summary>
        public override void CreateTables()
        {

        }

        /// <summary>
        /// The cast means the command must be an FbCommand, such as one from CreateCommand; other
        /// IDbCommand types throw InvalidCastException. The parameter is added by name, so
        /// paramName must match the placeholder in the SQL.
        /// </summary>
        public void ConfigCommandBlob(IDbCommand command, string paramName, byte[] content)
        {
            FbCommand cmd = (FbCommand)command;
            FbParameter p = cmd.Parameters.Add(paramName, FbDbType.Binary);
            p.Value = content;
        }

        /// <summary>
        /// The where text is appended raw, and a null or empty where leaves the update without a
        /// filter, so every row of the table receives the blob.
        /// </summary>
        public void SaveBlob(string table, string blobField, string where, byte[] content)
        {
            string sql = String.Format("update {0} set {1}=@IMG", table, blobField);
            if (!String.IsNullOrEmpty(where))
            {
                sql += " where " + where;
            }
            using (IDbCommand command = CreateCommand(sql))
            {
                ConfigCommandBlob(command, "@IMG", content);
                command.ExecuteNonQuery();
            }
        }
        #endregion
    }
}
