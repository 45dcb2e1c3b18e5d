/*
 * Provides SQL Server access on top of DatabaseBase: DatabaseBaseSqlServer reads a binary column
 * into a memory stream and declares the write-back, and DatabaseSqlServer holds one SqlConnection
 * that Open creates and Close tears down. Connection settings come either from a full connection
 * string or from host, user, password and catalog parts, which GetConnectionString joins. Every
 * command, transaction and blob write uses that single connection, so Open must succeed first.
 * Before then, the factory methods return null.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Threading;
using MySql.Data;


namespace Raldanor.Common.Database
{
    public abstract class DatabaseBaseSqlServer : DatabaseBase
    {
        public DatabaseBaseSqlServer()
            : base()
        { }

        public DatabaseBaseSqlServer(string connectionString)
            : base(connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Reads the whole binary value of the named column in the reader's current row, 500 bytes
        /// at a time, and returns it as a stream. A NULL value gives an empty stream.
        /// </summary>
        public System.IO.MemoryStream GetReaderStream(IDataReader reader, string fieldname)
        {
            int ordinal = reader.GetOrdinal(fieldname);
            if (reader.IsDBNull(ordinal))
                return new System.IO.MemoryStream(0);

            System.IO.MemoryStream result = new System.IO.MemoryStream(0);
            int buffer_size = 500;
            byte[] buffer = new byte[buffer_size];

            long start = 0;
            long r = reader.GetBytes(ordinal, start, buffer, 0, buffer_size);
            // A full chunk means more data may follow, and the first short read ends the loop. For
            // 1200 bytes the reads return 500, 500 and 200. For exactly 1000 bytes the last read
            // returns 0, and the final write adds nothing.
            while (r == buffer_size)
            {
                result.Write(buffer, 0, (int)r);
                result.Flush();

                start += buffer_size;
                r = reader.GetBytes(ordinal, start, buffer, 0, buffer_size);
            }
            result.Write(buffer, 0, (int)r);
            result.Flush();

            // Rewound so the caller reads from the start, for example to pass the stream straight
            // to SaveFieldStream.
            result.Position = 0;
            return result;
        }

        public abstract void SaveFieldStream(string table, string field, MemoryStream stream);
        public abstract void SaveFieldStream(string table, string field, string where, MemoryStream stream);
    }

    public class DatabaseSqlServer : DatabaseBaseSqlServer
    {
        private SqlConnection _conn = null;

        protected string _host = string.Empty;
        protected string _user = string.Empty;
        protected string _password = string.Empty;
        protected string _name = string.Empty;

        /// <summary>
        /// Stores only the parts. GetConnectionString joins them when _connectionString is empty.
        /// </summary>
        public DatabaseSqlServer(string host, string user, string password, string name)
        {
            PrivateConstructor(host, user, password, name);
        }

        // constructor para gentes de dios
        public DatabaseSqlServer(string connectionString, int dummy)
            : base(connectionString)
        {
        }

        private void PrivateConstructor(string host, string user, string password, string name)
        {
            _host = host;
            _user = user;
            _password = password;
            _name = name;
        }

        public override string GetDateFormat()
        {
            // Follows the calling thread's culture, so the same object can give different patterns
            // on different threads. For example, en-US gives "M/d/yyyy" and es-ES gives
            // "dd/MM/yyyy".
            return Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern;
        }

        public override string GetTimeFormat()
        {
            return "HH:mm:ss";
        }

        public override string GetDateTimeFormat()
        {
            // Under en-US this yields "M/d/yyyy HH:mm:ss": the culture's date followed by a fixed
            // 24-hour time.
            return this.GetDateFormat() + " " + this.GetTimeFormat();
        }

        public override string GetConnectionString()
        {
            // A non-empty connection string takes precedence over the separate parts. Otherwise
            // host "srv", name "db", user "u" and password "p" give "Data Source=srv;Initial
            // Catalog=db;User ID=u;Password=p", which uses SQL Server authentication.
            if (_connectionString != string.Empty)
                return _connectionString;

            // creamos el connectionstring de MSSQL
            return string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3}", _host, _name, _user, _password);
        }

        public override void Open()
        {
            // Does nothing while a connection object exists, so repeated calls keep the first one.
            // Close resets _conn so that Open can build a new one.
            if (_conn == null)
            {
                try
                {
                    _conn = new SqlConnection();
                    _conn.ConnectionString = this.GetConnectionString();
                    if (_conn.State == ConnectionState.Open)
                        _conn.Close();
                    _conn.Open();
                }
                catch (Exception)
                {
                    // A failed open leaves no half-built connection: _conn is disposed and cleared
                    // so a later Open retries from scratch. The bare throw passes the original
                    // exception on.
                    _conn.Dispose();
                    _conn = null;
                    throw; // relanzamos la excepcion
                }
            }
        }

        public override void Close()
        {
            if (_conn != null)
            {
                _conn.Close();
                _conn.Dispose();
                // Clearing the field makes GetState report Closed and makes the factory methods
                // return null until Open runs again.
                _conn = null;

                // The caller blocks here until a full collection and all pending finalizers have
                // run, so Close can take much longer than the close itself.
                GC.Collect();
                GC.WaitForPendingFinalizers(); // MSSQL bug: system waiting until finalizing all handles and connections
            }
        }

        public override ConnectionState GetState()
        {
            if (_conn != null)
                return _conn.State;
            return ConnectionState.Closed;
        }

        public override IDbTransaction BeginTransaction()
        {
            // Returns null rather than throwing when Open has not run, so callers must check the
            // result before using it.
            if (_conn != null)
                return _conn.BeginTransaction();
            return null;
        }

        public override IDbTransaction BeginTransaction(IsolationLevel isolationLevel)
        {
            if (_conn != null)
                return _conn.BeginTransaction(isolationLevel);
            return null;
        }

        public override IDbCommand CreateCommand()
        {
            if (_conn != null)
                return _conn.CreateCommand();
            return null;
        }

        public override IDbCommand CreateCommand(string commandText)
        {
            if (_conn != null)
                return new SqlCommand(commandText, _conn);
            return null;
        }

        public override IDbCommand CreateCommand(string commandText, IDbTransaction transaction)
        {
            // The transaction must be a SqlTransaction, such as one from BeginTransaction on this
            // connection. Another IDbTransaction type makes the cast throw InvalidCastException,
            // while null passes through.
            if (_conn != null)
                return new SqlCommand(commandText, _conn, (SqlTransaction)transaction);
            return null;
        }

        public override bool IsEmptyDatabase()
        {
            return false;
        }

        public override void CreateTables()
        {
        }

        public override void SaveFieldStream(string table, string field, MemoryStream stream)
        {
            // With an empty where clause, the UPDATE writes the field in every row of the table.
            SaveFieldStream(table, field, string.Empty, stream);
        }

        /// <summary>
        /// Writes the stream's bytes into one column with an UPDATE. The value goes in as a
        /// parameter typed Image, while table, field and the optional where text are inserted into
        /// the SQL as given. It runs on the open connection, so Open must come first.
        /// </summary>
        public override void SaveFieldStream(string table, string field, string where, MemoryStream stream)
        {
            // creamos la sentencia
            string sql = string.Format("update {0} set {1}=@field_value", table, field);
            if (where != string.Empty)
                sql += " where " + where;
            using (SqlCommand cmd = new SqlCommand(sql, _conn))
            {
                cmd.Parameters.Add("@field_value", SqlDbType.Image);

                // convertimos el stream en un array de bytes
                byte[] data = new byte[stream.Length];
                // The buffer is sized to the whole stream, but the read starts at the stream's
                // current position, so the stream needs to be at 0, as GetReaderStream leaves it.
                stream.Read(data, 0, data.Length);

                // añadimos los valores de los campos
                cmd.Parameters["@field_value"].Value = data;

                // y ejecutamos la escritura
                cmd.ExecuteNonQuery();
            }
        }
    }
}
