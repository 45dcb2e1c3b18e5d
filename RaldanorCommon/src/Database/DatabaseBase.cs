/*
 * Provides an abstract database wrapper: each subclass supplies date/time format strings, the
 * connection lifecycle and command factories, and this class builds its shared helpers on those
 * pieces. Literal helpers turn .NET values into SQL text: strings get doubled quotes, numbers get
 * a "." decimal separator, and dates use the subclass format. DateTime.MinValue and non-positive
 * IDs become the null keyword. Aggregate helpers build select max/min/count text from table and
 * field names, run it through CreateCommand and widen the first column to long, decimal or int.
 * Reader helpers read a named column and map DBNull to zero, empty or false. The connection must
 * be opened with Open before any helper runs, and the caller closes it.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
namespace Raldanor.Common.Database
{
    public abstract class DatabaseBase
    {
        #region class-members
        /// <summary>
        /// Empty by default; the Firebird and MySQL wrappers treat a non-empty value as a full
        /// override of the string they would compose from host and user fields, while ODBC returns
        /// it unchanged.
        /// </summary>
        protected string _connectionString = String.Empty;
        #endregion

        #region constructors
        public DatabaseBase() { }
        public DatabaseBase(string connectionString)
        {
            this._connectionString = connectionString;
        }
        #endregion
        #region member-methods
        /// <summary>
        /// Each read calls the abstract getter again; nothing is cached.
        /// </summary>
        public string DateFormat { get { return GetDateFormat(); } }
        public string TimeFormat { get { return GetTimeFormat(); } }
        public string DateTimeFormat { get { return GetDateTimeFormat(); } }

        public abstract string GetDateFormat();
        public abstract string GetTimeFormat();
        public abstract string GetDateTimeFormat();

        public abstract string GetConnectionString();
        public abstract void Open();
        public abstract void Close();
        public abstract ConnectionState GetState();
        /// <summary>
        /// Executing and Fetching count as open as well as Open; Connecting, Closed and Broken do
        /// not. GetState is queried up to three times, once per comparison.
        /// </summary>
        public bool IsOpened()
        {
            return ((GetState() == ConnectionState.Open) ||
                    (GetState() == ConnectionState.Executing) ||
                    (GetState() == ConnectionState.Fetching));
        }

        public abstract IDbTransaction BeginTransaction();
        public abstract IDbTransaction BeginTransaction(IsolationLevel isolationLevel);

        public abstract IDbCommand CreateCommand();
        public abstract IDbCommand CreateCommand(string commandText);
        public abstract IDbCommand CreateCommand(string commandText, IDbTransaction transaction);

        /// <summary>
        /// Only the type and value are set, not a name, and the parameter is appended after any
        /// already on the command, so its position is its order of addition.
        /// </summary>
        public void AddParameter(IDbCommand command, DbType type, object value)
        {
            IDbDataParameter p = command.CreateParameter();
            p.DbType = type;
            p.Value = value;
            command.Parameters.Add(p);
        }

        /// <summary>
        /// Returns the text without surrounding quotes, so the caller adds them; for example it's
        /// becomes it''s, and null becomes an empty string rather than the null keyword.
        /// </summary>
        public virtual string ParseStringToSQL(string str)
        {
            if (str == null)
            {
                return String.Empty;
            }
            return str.Replace("'", "''");
        }

        /// <summary>
        /// Unlike ParseStringToSQL this adds the quotes: null gives the bare keyword null, an empty
        /// string gives '', and it's gives 'it''s'.
        /// </summary>
        public virtual string ParseStringToSQLNull(string str)
        {
            if (str == null)
            {
                return "null";
            }
            return "'" + str.Replace("'", "''") + "'";
        }

        /// <summary>
        /// ToString uses the current culture, so under a comma-separator culture 1234,5 is
        /// rewritten to 1234.5; under a "." culture the text is left as is.
        /// </summary>
        public virtual string ParseDecimalToSQL(decimal number)
        {
            string strNumber = number.ToString();
            if (NumberFormatInfo.CurrentInfo.NumberDecimalSeparator != ".")
            {
                strNumber = strNumber.Replace(NumberFormatInfo.CurrentInfo.NumberDecimalSeparator, ".");
            }
            return strNumber;
        }

        /// <summary>
        /// Same separator rewrite as the decimal version; the default double format can produce
        /// exponent form such as 1E+20, which passes through unchanged.
        /// </summary>
        public virtual string ParseDoubleToSQL(double number)
        {
            string strNumber = number.ToString();
            if (NumberFormatInfo.CurrentInfo.NumberDecimalSeparator != ".")
            {
                strNumber = strNumber.Replace(NumberFormatInfo.CurrentInfo.NumberDecimalSeparator, ".");
            }
            return strNumber;
        }

        /// <summary>
        /// The result is unquoted; the Null variants below add the quotes.
        /// </summary>
        public virtual string ParseDateToSQL(DateTime date)
        {
            return date.ToString(GetDateFormat());
        }

        public virtual string ParseTimeToSQL(DateTime date)
        {
            return date.ToString(GetTimeFormat());
        }

        public virtual string ParseDateTimeToSQL(DateTime date)
        {
            return date.ToString(GetDateTimeFormat());
        }

        /// <summary>
        /// DateTime.MinValue serves as the null marker here and in the other two Null variants,
        /// matching what GetMaxFieldValueDateTime and GetReaderValueDateTime return for missing
        /// values.
        /// </summary>
        public virtual string ParseDateToSQLNull(DateTime date)
        {
            if (date == DateTime.MinValue)
            {
                return "null";
            }
            return "'" + ParseDateToSQL(date) + "'";
        }

        public virtual string ParseTimeToSQLNull(DateTime date)
        {
            if (date == DateTime.MinValue)
            {
                return "null";
            }
            return "'" + ParseTimeToSQL(date) + "'";
        }

        public virtual string ParseDateTimeToSQLNull(DateTime date)
        {
            if (date == DateTime.MinValue)
            {
                return "null";
            }
            return "'" + ParseDateTimeToSQL(date) + "'";
        }

        /// <summary>
        /// Zero and negative IDs count as absent: 0 gives null, 42 gives 42.
        /// </summary>
        public virtual string ParseIDToSQLNull(long id)
        {
            if (id <= 0)
            {
                return "null";
            }
            return id.ToString();
        }

        /// <summary>
        /// The next key is the current maximum plus one; an empty table has a maximum of 0 here, so
        /// the first key is 1.
        /// </summary>
        public virtual long GetNextPrimaryKeyValue(string table, string numericField)
        {
            long key = GetMaxFieldValue(table, numericField);
            return key + 1;
        }

        /// <summary>
        /// Same rule as above, but the max query runs inside the given transaction.
        /// </summary>
        public virtual long GetNextPrimaryKeyValue(string table, string numericField, IDbTransaction transaction)
        {
            long key = GetMaxFieldValue(table, numericField, transaction);
            return key + 1;
        }

        public virtual long GetMaxFieldValue(string table, string numericField)
        {
            return GetMaxFieldValue(table, numericField, String.Empty);
        }

        /// <summary>
        /// The where text is appended raw after the keyword where. Only String.Empty skips the
        /// clause, so a null argument does not count as no filter.
        /// </summary>
        public virtual long GetMaxFieldValue(string table, string numericField, string where)
        {
            long value = 0;
            string sql = String.Format("select max({0}) from {1}", numericField, table);
            if (where != String.Empty)
            {
                sql += " where " + where;
            }
            using (IDbCommand command = CreateCommand(sql))
            {
                using (IDataReader reader = command.ExecuteReader())
                {
                    // No row, or SQL NULL from max over an empty or fully filtered table, both
                    // give 0.
                    if (!reader.Read() || reader.IsDBNull(0))
                    {
                        value = 0;
                    }
                    else
                    {
                        // The runtime column type picks the getter: long and int are widened to
                        // long, and any other type is read with GetInt16.
                        Type fieldType = reader.GetFieldType(0);
                        if (fieldType == typeof(long))
                        {
                            value = reader.GetInt64(0);
                        }
                        else if (fieldType == typeof(int))
                        {
                            value = reader.GetInt32(0);
                        }
                        else
                        {
                            value = reader.GetInt16(0);
                        }
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// This overload takes no where clause and ends the SQL with a semicolon. It goes through
        /// CreateCommand with a transaction, which in the Firebird and MySQL wrappers begins a new
        /// transaction when null is passed.
        /// </summary>
        public virtual long GetMaxFieldValue(string table, string numericField, IDbTransaction transaction)
        {
            long value = 0;
            using (IDbCommand command = CreateCommand(String.Format("select max({0}) from {1};", numericField, table), transaction))
            {
                using (IDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read() || reader.IsDBNull(0))
                    {
                        value = 0;
                    }
                    else
                    {
                        Type fieldType = reader.GetFieldType(0);
                        if (fieldType == typeof(long))
                        {
                            value = reader.GetInt64(0);
                        }
                        else if (fieldType == typeof(int))
                        {
                            value = reader.GetInt32(0);
                        }
                        else
                        {
                            value = reader.GetInt16(0);
                        }
                    }
                }
            }
            return value;
        }

        public virtual long GetMinFieldValue(string table, string numericField)
        {
            return GetMinFieldValue(table, numericField, String.Empty);
        }

        /// <summary>
        /// Mirrors the max version: the same raw where rule, 0 for no row or NULL, and the same
        /// long/int/other type dispatch.
        /// </summary>
        public virtual long GetMinFieldValue(string table, string numericField, string where)
        {
            long value = 0;
            string sql = String.Format("select min({0}) from {1}", numericField, table);
            if (where != String.Empty)
            {
                sql += " where " + where;
            }
            using (IDbCommand command = CreateCommand(sql))
            {
                using (IDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read() || reader.IsDBNull(0))
                    {
                        value = 0;
                    }
                    else
                    {
                        Type fieldType = reader.GetFieldType(0);
                        if (fieldType == typeof(long))
                        {
                            value = reader.GetInt64(0);
                        }
                        else if (fieldType == typeof(int))
                        {
                            value = reader.GetInt32(0);
                        }
                        else
                        {
                            value = reader.GetInt16(0);
                        }
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// Same as the transaction max overload, but with min.
        /// </summary>
        public virtual long GetMinFieldValue(string table, string numericField, IDbTransaction transaction)
        {
            long value = 0;
            using (IDbCommand command = CreateCommand(String.Format("select min({0}) from {1};", numericField, table), transaction))
            {
                using (IDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read() || reader.IsDBNull(0))
                    {
                        value = 0;
                    }
                    else
                    {
                        Type fieldType = reader.GetFieldType(0);
                        if (fieldType == typeof(long))
                        {
                            value = reader.GetInt64(0);
                        }
                        else if (fieldType == typeof(int))
                        {
                            value = reader.GetInt32(0);
                        }
                        else
                        {
                            value = reader.GetInt16(0);
                        }
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// No row or NULL gives DateTime.MinValue, the same marker the ParseDate...Null helpers
        /// turn into null.
        /// </summary>
        public virtual DateTime GetMaxFieldValueDateTime(string table, string field)
        {
            DateTime value = DateTime.MinValue;
            using (IDbCommand command = CreateCommand(String.Format("select max({0}) from {1};", field, table)))
            {
                using (IDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read() && !reader.IsDBNull(0))
                    {
                        value = reader.GetDateTime(0);
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// Adds a decimal branch ahead of the integer ones, so fractional maxima keep their digits;
        /// empty or NULL results give 0.
        /// </summary>
        public virtual decimal GetMaxFieldValueDecimal(string table, string numericField, string where)
        {
            decimal value = 0;
            string sql = String.Format("select max({0}) from {1}", numericField, table);
            if (where != String.Empty)
            {
                sql += " where " + where;
            }
            using (IDbCommand command = CreateCommand(sql))
            {
                using (IDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read() || reader.IsDBNull(0))
                    {
                        value = 0;
                    }
                    else
                    {
                        Type fieldType = reader.GetFieldType(0);
                        if (fieldType == typeof(decimal))
                        {
                            value = reader.GetDecimal(0);
                        }
                        else if (fieldType == typeof(long))
                        {
                            value = reader.GetInt64(0);
                        }
                        else if (fieldType == typeof(int))
                        {
                            value = reader.GetInt32(0);
                        }
                        else
                        {
                            // Other types, such as double, float or short, are converted from
                            // the boxed value so fractions are kept.
                            value = Convert.ToDecimal(reader.GetValue(0));
                        }
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// True as soon as the query yields one row; only that first row is fetched, and the
        /// field's value is not checked, so a row whose field is NULL still counts.
        /// </summary>
        public virtual bool RecordExists(string table, string field, string where)
        {
            string sql = String.Format("select {0} from {1}", field, table);
            if (where != String.Empty)
            {
                sql += " where " + where;
            }
            bool ok = false;
            using (IDbCommand command = CreateCommand(sql))
            {
                using (IDataReader reader = command.ExecuteReader())
                {
                    ok = reader.Read();
                }
            }

            return ok;
        }

        public virtual int GetTableCount(string table, string field)
        {
            return GetTableCount(table, field, String.Empty, null);
        }

        public virtual int GetTableCount(string table, string field, string where)
        {
            return GetTableCount(table, field, where, null);
        }

        public virtual int GetTableCount(string table, string field, IDbTransaction transaction)
        {
            return GetTableCount(table, field, String.Empty, transaction);
        }

        /// <summary>
        /// The command is created in one of two branches, so it is disposed in finally rather than
        /// by a using block. A null transaction picks the plain CreateCommand, so this method never
        /// passes null to the transaction overload.
        /// </summary>
        public virtual int GetTableCount(string table, string field, string where, IDbTransaction transaction)
        {
            string sql = String.Format("select count({0}) from {1}", field, table);
            if (where != String.Empty)
            {
                sql += " where " + where;
            }
            int value = 0;

            IDbCommand command = null;
            try
            {
                if (transaction != null)
                {
                    command = CreateCommand(sql, transaction);
                }
                else
                {
                    command = CreateCommand(sql);
                }

                using (IDataReader reader = command.ExecuteReader())
                {
                    // A long count, as some providers return, is narrowed to int; other non-int
                    // types are read with GetInt16.
                    if (reader.Read() && !reader.IsDBNull(0))
                    {
                        Type fieldType = reader.GetFieldType(0);
                        if (fieldType == typeof(long))
                        {
                            value = (int)reader.GetInt64(0);
                        }
                        else if (fieldType == typeof(int))
                        {
                            value = reader.GetInt32(0);
                        }
                        else
                        {
                            value = reader.GetInt16(0);
                        }
                    }
                }
            }
            finally
            {
                if (command != null)
                {
                    command.Dispose();
                }
            }
            return value;
        }

        public virtual string GetReaderValueString(IDataReader reader, string name)
        {
            if (reader.IsDBNull(reader.GetOrdinal(name)))
            {
                return String.Empty;
            }
            string value = reader.GetString(reader.GetOrdinal(name));
            value = value.Replace("\u0080", "€");
            value = value.Replace("[landa]", "λ");
            value = value.Replace("[delta]", "Δ");
            return value;
        }

        /// <summary>
        /// The ordinal is looked up twice, and the value is read with the matching typed getter
        /// without widening, unlike GetReaderValueInt.
        /// </summary>
        public virtual short GetReaderValueInt16(IDataReader reader, string name)
        {
            if (reader.IsDBNull(reader.GetOrdinal(name)))
            {
                return 0;
            }
            return reader.GetInt16(reader.GetOrdinal(name));
        }

        public virtual int GetReaderValueInt32(IDataReader reader, string name)
        {
            if (reader.IsDBNull(reader.GetOrdinal(name)))
            {
                return 0;
            }
            return reader.GetInt32(reader.GetOrdinal(name));
        }

        public virtual long GetReaderValueInt64(IDataReader reader, string name)
        {
            if (reader.IsDBNull(reader.GetOrdinal(name)))
            {
                return 0;
            }
            return reader.GetInt64(reader.GetOrdinal(name));
        }

        /// <summary>
        /// Resolves the ordinal once, returns 0 for NULL and hands any other value to
        /// ParseReaderInt for type-based widening.
        /// </summary>
        public virtual long GetReaderValueInt(IDataReader reader, string name)
        {
            int ordinal = reader.GetOrdinal(name);

            if (reader.IsDBNull(ordinal))
            {
                return 0;
            }

            return ParseReaderInt(reader, ordinal);
        }

        /// <summary>
        /// Integer and decimal columns are widened to decimal; any other type is read as double and
        /// cast, so a float or real column goes through GetDouble.
        /// </summary>
        public virtual decimal GetReaderValueNumeric(IDataReader reader, string name)
        {
            int ordinal = reader.GetOrdinal(name);
            if (reader.IsDBNull(ordinal))
            {
                return 0;
            }
            Type fieldType = reader.GetFieldType(ordinal);
            if (fieldType == typeof(long))
            {
                return reader.GetInt64(ordinal);
            }
            else if (fieldType == typeof(int))
            {
                return reader.GetInt32(ordinal);
            }
            else if (fieldType == typeof(short))
            {
                return reader.GetInt16(ordinal);
            }
            else if (fieldType == typeof(decimal))
            {
                return reader.GetDecimal(ordinal);
            }
            return (decimal)reader.GetDouble(ordinal);
        }

        /// <summary>
        /// NULL gives 0; otherwise the value is read with GetDecimal, with no type dispatch.
        /// </summary>
        public virtual decimal GetReaderValueDecimal(IDataReader reader, string name)
        {
            if (reader.IsDBNull(reader.GetOrdinal(name)))
            {
                return 0;
            }
            return reader.GetDecimal(reader.GetOrdinal(name));
        }

        public virtual double GetReaderValueDouble(IDataReader reader, string name)
        {
            if (reader.IsDBNull(reader.GetOrdinal(name)))
            {
                return 0;
            }
            return reader.GetDouble(reader.GetOrdinal(name));
        }

        public virtual float GetReaderValueSingle(IDataReader reader, string name)
        {
            if (reader.IsDBNull(reader.GetOrdinal(name)))
            {
                return 0;
            }
            return reader.GetFloat(reader.GetOrdinal(name));
        }

        /// <summary>
        /// The empty catch also covers GetOrdinal and GetDateTime, so an unknown column name or an
        /// unreadable value yields DateTime.MinValue instead of an exception.
        /// </summary>
        public virtual DateTime GetReaderValueDateTime(IDataReader reader, string name)
        {
            DateTime value = DateTime.MinValue;
            try
            {
                if (reader.IsDBNull(reader.GetOrdinal(name)))
                {
                    return DateTime.MinValue;
                }
                else
                {
                    value = reader.GetDateTime(reader.GetOrdinal(name));
                }
            }
            catch { }
            return value;
        }

        /// <summary>
        /// NULL reads as false, so a NULL column cannot be told apart from a stored false.
        /// </summary>
        public virtual bool GetReaderValueBoolean(IDataReader reader, string name)
        {
            if (reader.IsDBNull(reader.GetOrdinal(name)))
            {
                return false;
            }
            return reader.GetBoolean(reader.GetOrdinal(name));
        }
        /// <summary>
        /// Unsigned types are read with the signed getter of the same width. Decimal and double are
        /// truncated toward zero (3.9 gives 3, -3.9 gives -3), bool gives 1 or 0, byte and sbyte go
        /// through GetByte, and any other type falls back to GetInt64.
        /// </summary>
        protected virtual long ParseReaderInt(IDataReader reader, int ordinal)
        {
            Type fieldType = reader.GetFieldType(ordinal);
            if (fieldType == typeof(long) || fieldType == typeof(ulong))
            {
                return reader.GetInt64(ordinal);
            }
            else if (fieldType == typeof(int) || fieldType == typeof(uint))
            {
                return reader.GetInt32(ordinal);
            }
            else if (fieldType == typeof(short) || fieldType == typeof(ushort))
            {
                return reader.GetInt16(ordinal);
            }
            else if (fieldType == typeof(decimal))
            {
                return (long)reader.GetDecimal(ordinal);
            }
            else if (fieldType == typeof(double))
            {
                return (long)reader.GetDouble(ordinal);
            }
            else if (fieldType == typeof(bool))
            {
                return (reader.GetBoolean(ordinal) ? 1 : 0);
            }
            else if (fieldType == typeof(sbyte) || fieldType == typeof(byte))
            {
                return reader.GetByte(ordinal);
            }
            return reader.GetInt64(ordinal);
        }

        /// <summary>
        /// The affected-row count that ExecuteNonQuery returns is discarded.
        /// </summary>
        public virtual void ExecuteNonQuery(string commandText)
        {
            using (IDbCommand command = CreateCommand(commandText))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs inside the given transaction; the caller commits or rolls it back.
        /// </summary>
        public virtual void ExecuteNonQuery(string commandText, IDbTransaction transaction)
        {
            using (IDbCommand command = CreateCommand(commandText, transaction))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Each subclass decides how emptiness is detected and which tables are created.
        /// </summary>
        public abstract bool IsEmptyDatabase();
        public abstract void CreateTables();
        #endregion
    }
}
