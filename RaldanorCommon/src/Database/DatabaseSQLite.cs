/*
 * Wraps SQLite so that every command holds one process-wide Monitor lock from its construction
 * until Dispose, or until an execute call throws. Because Monitor is reentrant, one thread can
 * hold several commands at once, but other threads block in CreateCommand until all of them are
 * disposed. DatabaseSQLite keeps its database file in the user's personal folder, creates an empty
 * file there when none exists, and opens it with a plain Data Source string. IsEmptyDatabase
 * checks both sqlite_master and sqlite_temp_master for tables.
 */
using System;
using System.Data;
using System.IO;
using System.Threading;
using System.Data.SQLite;

namespace Raldanor.Common.Database
{
    public class ECommand : IDbCommand
    {
        /// <summary>
        /// Static, so every ECommand in the process contends for this one object whichever
        /// connection it uses.
        /// </summary>
        public static object locker = new object();
        private SQLiteCommand _command;
        /// <summary>
        /// True while this instance still owes one Monitor.Exit, so the lock is released at most
        /// once per instance.
        /// </summary>
        private bool _locked;

        /// <summary>
        /// Blocks until no other thread holds the lock; a thread that already holds it enters
        /// again, and each entry needs its own Exit.
        /// </summary>
        private void Lock()
        {
            Monitor.Enter(ECommand.locker);
            _locked = true;
        }

        private void UnLock()
        {
            // A failed execute releases the lock early; the later Dispose must not exit again.
            if (_locked)
            {
                _locked = false;
                Monitor.Exit(ECommand.locker);
            }
        }

        /// <summary>
        /// The lock is taken before the inner command exists and lasts for the whole life of this
        /// object.
        /// </summary>
        public ECommand(SQLiteConnection connection)
        {
            Lock();
            _command = new SQLiteCommand(connection);
        }

        public ECommand(string commandText, SQLiteConnection connection)
        {
            Lock();
            _command = new SQLiteCommand(commandText, connection);
        }


        public ECommand(string commandText, SQLiteConnection connection, SQLiteTransaction transaction)
        {
            Lock();
            _command = new SQLiteCommand(commandText, connection, transaction);
        }

        public void Cancel()
        {
            _command.Cancel();
        }

        public string CommandText
        {
            get
            {
                return _command.CommandText;
            }
            set
            {
                _command.CommandText = value;
            }
        }

        public int CommandTimeout
        {
            get
            {
                return _command.CommandTimeout;
            }
            set
            {
                _command.CommandTimeout = value;
            }
        }
        public CommandType CommandType
        {
            get
            {
                return _command.CommandType;
            }
            set
            {
                _command.CommandType = value;
            }
        }

        /// <summary>
        /// The setter casts, so assigning a non-SQLite connection throws InvalidCastException.
        /// </summary>
        public IDbConnection Connection
        {
            get
            {
                return _command.Connection;
            }
            set
            {
                _command.Connection = (SQLiteConnection)value;
            }
        }

        /// <summary>
        /// Parameters come from the inner SQLiteCommand, so they belong to its Parameters
        /// collection type.
        /// </summary>
        public IDbDataParameter CreateParameter()
        {
            return _command.CreateParameter();
        }

        public int ExecuteNonQuery()
        {
            try
            {
                return _command.ExecuteNonQuery();
            }
            catch
            {
                // A failed execute releases the lock here; UnLock makes the later Dispose skip
                // the second Exit.
                UnLock();
                throw;
            }
        }

        /// <summary>
        /// Same pattern as ExecuteNonQuery: on failure the lock is released early and the exception
        /// is rethrown unchanged.
        /// </summary>
        public IDataReader ExecuteReader(CommandBehavior behavior)
        {
            try
            {
                return _command.ExecuteReader(behavior);
            }
            catch
            {
                UnLock();
                throw;
            }
        }

        /// <summary>
        /// On success the lock stays held until Dispose, so the returned reader is read while other
        /// threads still wait.
        /// </summary>
        public IDataReader ExecuteReader()
        {
            try
            {
                return _command.ExecuteReader();
            }
            catch
            {
                UnLock();
                throw;
            }
        }

        /// <summary>
        /// Releases the lock on failure, as the other execute methods do.
        /// </summary>
        public object ExecuteScalar()
        {
            try
            {
                return _command.ExecuteScalar();
            }
            catch
            {
                UnLock();
                throw;
            }

        }

        public IDataParameterCollection Parameters
        {
            get
            {
                return _command.Parameters;
            }
        }

        public void Prepare()
        {
            _command.Prepare();
        }

        /// <summary>
        /// The setter casts, so a non-SQLite transaction throws InvalidCastException; null is
        /// accepted.
        /// </summary>
        public IDbTransaction Transaction
        {
            get
            {
                return _command.Transaction;
            }
            set
            {
                _command.Transaction = (SQLiteTransaction)value;
            }
        }

        public UpdateRowSource UpdatedRowSource
        {
            get
            {
                return _command.UpdatedRowSource;
            }
            set
            {
                _command.UpdatedRowSource = value;
            }
        }

        /// <summary>
        /// finally releases the lock even if the inner Dispose throws, and the _locked flag makes a
        /// repeated Dispose exit the monitor only once.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _command.Dispose();
            }
            finally
            {
                UnLock();
            }
        }
    }

    public class DatabaseSQLite : DatabaseBase
    {
        #region class-members
        /// <summary>
        /// The file name as given, kept for GetFilename.
        /// </summary>
        private string _filename;
        /// <summary>
        /// The full path built in the constructor; it is the only value in the connection string.
        /// </summary>
        private string _dataSource;
        private SQLiteConnection _conn;
        #endregion

        #region constructors
        /// <summary>
        /// A file name such as app.db resolves to app.db in the personal folder, while an absolute
        /// path overrides that folder as Path.Combine does. A missing file is created empty, and
        /// SQLite treats it as a new database.
        /// </summary>
        public DatabaseSQLite(string filename)
        {
            _filename = filename;
            _dataSource = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), _filename);
            if (!System.IO.File.Exists(_dataSource))
            {
                SQLiteConnection.CreateFile(_dataSource);
            }
            _conn = new SQLiteConnection();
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

        /// <summary>
        /// Gives "yyyy-MM-dd HH:mm:ss", the pattern used by ParseDateTimeToSQL.
        /// </summary>
        public override string GetDateTimeFormat()
        {
            return GetDateFormat() + " " + GetTimeFormat();
        }

        public string GetDataSource()
        {
            return _dataSource;
        }

        public string GetFilename()
        {
            return _filename;
        }

        /// <summary>
        /// Only the data source is set; every other SQLite option keeps its default.
        /// </summary>
        public override string GetConnectionString()
        {
            return "Data Source=" + _dataSource;
        }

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

        /// <summary>
        /// Each overload creates an ECommand, so each call takes the shared lock until that command
        /// is disposed.
        /// </summary>
        public override IDbCommand CreateCommand()
        {
            return new ECommand(_conn);
        }

        public override IDbCommand CreateCommand(string commandText)
        {
            return new ECommand(commandText, _conn);
        }

        /// <summary>
        /// A null transaction casts to null and the command runs without one; no transaction is
        /// started here.
        /// </summary>
        public override IDbCommand CreateCommand(string commandText, IDbTransaction transaction)
        {
            return new ECommand(commandText, _conn, (SQLiteTransaction)transaction);
        }

        /// <summary>
        /// Each query runs in its own using block, so the first command's lock is released before
        /// the second is created. An early return still disposes the reader and the command.
        /// </summary>
        public override bool IsEmptyDatabase()
        {
            string sql = "SELECT count(*) FROM sqlite_master WHERE type='table'";
            using (IDbCommand command = CreateCommand(sql))
            {
                using (IDataReader reader = command.ExecuteReader())
                {
                    // Any permanent table, so a count of 1 or more, makes the database non-empty.
                    if (reader.Read() && reader.GetInt32(0) > 0)
                    {
                        return false;
                    }
                }
            }

            // This query returns names, so any row means a temp table exists.
            sql = "SELECT name FROM sqlite_temp_master WHERE type='table' ORDER BY name";
            using (IDbCommand command = CreateCommand(sql))
            {
                using (IDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Creates nothing; no schema is defined for SQLite here.
        /// </summary>
        public override void CreateTables()
        {

        }
        #endregion
    }
}
