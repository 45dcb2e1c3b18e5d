/*
 * Implements the base wrapper for MySQL with one MySqlConnection, created unopened in every
 * constructor and shared by all commands. The connection string is either the one passed in or one
 * composed from the host fields with a 30-second connect timeout, pooling off and socket protocol,
 * and Open assigns it just before opening. GetLastInsertID asks the server for LAST_INSERT_ID(),
 * which MySQL keeps per connection, so it reports the last auto-increment insert made through this
 * object's connection.
 */
using System;
using System.Data;
using MySql.Data.MySqlClient;

namespace Raldanor.Common.Database
{
    public class DatabaseMySQL : DatabaseBase
    {
        #region class-members
        /// <summary>
        /// The single connection; since LAST_INSERT_ID is per connection, inserts and
        /// GetLastInsertID must both go through it.
        /// </summary>
        private MySqlConnection _conn;

        private string _host = String.Empty;
        private int _port = 3306;
        private string _user = String.Empty;
        private string _password = String.Empty;
        private string _name = String.Empty;
        #endregion

        #region constructors
        /// <summary>
        /// 3306 is the default MySQL port.
        /// </summary>
        public DatabaseMySQL(string host, string user, string password, string name)
        {
            PrivateContructor(host, 3306, user, password, name);
        }

        public DatabaseMySQL(string host, int port, string user, string password, string name)
        {
            PrivateContructor(host, port, user, password, name);
        }

        /// <summary>
        /// Host and user fields stay empty, so this string is used unless it is empty.
        /// </summary>
        public DatabaseMySQL(string connectionString)
            : base(connectionString)
        {
            this._conn = new MySqlConnection();
        }

        private void PrivateContructor(string host, int port, string user, string password, string name)
        {
            _host = host;
            _port = port;
            _user = user;
            _password = password;
            _name = name;
            this._conn = new MySqlConnection();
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
            // Gives "yyyy-MM-dd HH:mm:ss", the pattern used by ParseDateTimeToSQL.
            return GetDateFormat() + " " + GetTimeFormat();
        }

        /// <summary>
        /// Placeholder indices are out of order in the format: {0} name, {1} host, {4} port, {2}
        /// user and {3} password.
        /// </summary>
        public override string GetConnectionString()
        {
            if (_connectionString != String.Empty)
            {
                return _connectionString;
            }
            // Pooling is off, so every Open makes a new physical connection.
            return String.Format("Database={0};Server={1};Port={4};User ID={2};Password={3};Connect Timeout=30;Pooling=false;Protocol=socket;", _name, _host, _user, _password, _port);
        }

        /// <summary>
        /// The string is reassigned on every Open, which the connection only allows while closed.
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
            MySqlCommand command = new MySqlCommand(commandText);
            command.Connection = _conn;
            return command;
        }

        public override IDbCommand CreateCommand(string commandText, IDbTransaction transaction)
        {
            MySqlCommand command = new MySqlCommand(commandText);
            MySqlTransaction trans = (MySqlTransaction)transaction;
            // As in the Firebird wrapper, a caller's transaction is used as given, and only a
            // call without one begins a fresh one.
            if (trans == null)
                trans = _conn.BeginTransaction(); //hack, dont remove it
            command.Connection = _conn;
            command.Transaction = trans;
            return command;
        }

        /// <summary>
        /// Reports empty without querying the server.
        /// </summary>
        public override bool IsEmptyDatabase()
        {
            return true;
        }
        public override void CreateTables()
        {

        }

        /// <summary>
        /// The result is 0 when there is no row or it is NULL. The unsigned types MySQL uses for
        /// this value are read with the signed getter of the same width.
        /// </summary>
        public long GetLastInsertID()
        {
            long value = 0;
            IDbCommand command = CreateCommand("SELECT LAST_INSERT_ID();");
            IDataReader reader = command.ExecuteReader();
            // try/finally stands in for using: the reader is closed and disposed before the
            // command, even when reading throws.
            try
            {
                if (!reader.Read() || reader.IsDBNull(0))
                {
                    value = 0;
                }
                else
                {
                    Type fieldType = reader.GetFieldType(0);
                    if (fieldType == typeof(long) || fieldType == typeof(ulong))
                    {
                        value = reader.GetInt64(0);
                    }
                    else if (fieldType == typeof(int) || fieldType == typeof(uint))
                    {
                        value = reader.GetInt32(0);
                    }
                    else
                    {
                        value = reader.GetInt16(0);
                    }
                }
            }
            finally
            {
                reader.Close();
                reader.Dispose();
                command.Dispose();
            }
            return value;
        }

        #endregion
    }
}
