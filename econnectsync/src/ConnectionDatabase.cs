/*
 * Moves rows between a sync item and a database reached through ADO.NET, leaving the concrete
 * connection, parameter type and marker syntax to subclasses. Open must succeed before
 * ExecuteInput or any output call, since those use mConnection directly. SetVariables stores
 * values that PrepareExpression binds into the next ExecuteInput's command. Each output method
 * turns the remote records into Rows and hands them to InsertRecords. Only when that succeeds does
 * it set lastDateTime from the last record, which ConnectionBase.ExecuteOutput passes back to its
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;

namespace econnect.sync
{
    /// <summary>
    /// The base of the database connections. Input runs the item's SQL with its variables bound as
    /// parameters. Output inserts each record into the table named like the XML root of its data
    /// (GeneralProduction, Users, Machines), with the columns named as the CSV headers.
    /// </summary>
    public abstract class ConnectionDatabase : ConnectionBase<DataSourceDatabase>
    {
        /// <summary>
        /// Set by Open and cleared by Dispose; null means there is no connection, which IsOpen
        /// reports as not open.
        /// </summary>
        protected DbConnection mConnection;
        /// <summary>
        /// Kept until the next SetVariables call, so every later ExecuteInput binds the same
        /// values; null turns off placeholder replacement.
        /// </summary>
        protected FieldNameValue[] mVariables;

        protected abstract DbConnection CreateConnection(string source);
        /// <summary>
        /// Called once per bound variable or inserted column, with the field name and its value,
        /// which may be null.
        /// </summary>
        protected abstract DbParameter CreateParameter(string name, object value);

        /// <summary>
        /// The text that stands for the parameter of this field in the SQL.
        /// </summary>
        protected abstract string PrepareFieldForParameter(string field);

        public ConnectionDatabase(DataSourceDatabase dataSource, ISyncDelegate del)
            : base(dataSource, del)
        {
        }

        public override bool IsOpen
        {
            // A connection that was created but never opened, or that was closed, counts as not
            // open.
            get { return mConnection != null && mConnection.State == ConnectionState.Open; }
        }

        /// <summary>
        /// A failure is reported through the delegate and returns false.
        /// </summary>
        public override bool Open(string source)
        {
            try
            {
                mConnection = CreateConnection(source);
                mConnection.Open();
                return true;
            }
            catch (Exception ex)
            {
                Delegate?.OnException(ex, "Error opening data source " + DataSource.Id);
                // Disposing clears mConnection, so after a failed Open IsOpen is false and a later
                // Close does nothing.
                Dispose();
                return false;
            }
        }

        public override void Close()
        {
            mConnection?.Close();
        }

        public override void SetVariables(FieldNameValue[] variables)
        {
            mVariables = variables;
        }

        /// <summary>
        /// Returns one group with a row per record, keyed by column name; DBNull becomes null.
        /// </summary>
        public override RowsGroupped ExecuteInput(string expression)
        {
            var rows = new Rows();
            using (var cmd = mConnection.CreateCommand())
            {
                // Parameters must go on this same command, which is why PrepareExpression receives
                // cmd and returns the rewritten text.
                cmd.CommandText = PrepareExpression(cmd, expression);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var row = new Row();
                        for (var i = 0; i < reader.FieldCount; i++)
                        {
                            // Keys are the column names as the reader reports them, so aliases in
                            // the SQL decide the row keys.
                            row.SetValue(reader.GetName(i), reader.IsDBNull(i) ? null : reader.GetValue(i));
                        }
                        rows.Add(row);
                    }
                }
            }

            // All rows form one group, so SyncInput treats the whole result as sent or not sent.
            return new RowsGroupped { new RowGroup { Id = "1", Rows = rows } };
        }

        /// <summary>
        /// Replaces each "{Name}" variable, case-insensitively, by its parameter and binds the
        /// value. A "?" marker binds by position, so it gets one parameter per occurrence, in text
        /// order; a named one gets one parameter. Unknown names stay as they are.
        /// </summary>
        private string PrepareExpression(DbCommand cmd, string expression)
        {
            // Without SetVariables, any "{Name}" text reaches the database unchanged and no
            // parameters are added.
            if (mVariables == null)
            {
                return expression;
            }

            // Holds the names already bound, compared case-insensitively, so a named marker used
            // twice gets only one parameter.
            var bound = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The pattern takes only letters, digits and underscores between braces, so "{Plant
            // Id}" or "{}" does not match and stays in the SQL.
            return Regex.Replace(expression, @"\{(\w+)\}", match =>
            {
                var variable = mVariables.FirstOrDefault(v => string.Equals(v.Name, match.Groups[1].Value, StringComparison.OrdinalIgnoreCase));
                if (variable == null)
                {
                    return match.Value;
                }

                var field = PrepareFieldForParameter(variable.Name);
                // For "A={X} OR B={x}" with a "?" marker the text becomes "A=? OR B=?" and X is
                // bound twice; with a named marker such as "@X" it becomes "A=@X OR B=@X" and X is
                // bound once.
                if (field == "?" || bound.Add(variable.Name))
                {
                    cmd.Parameters.Add(CreateParameter(variable.Name, variable.Value));
                }
                return field;
            });
        }

        /// <summary>
        /// Nothing to mark: a database item moves on through its LastModified.
        /// </summary>
        public override void SetInputProcessed(RowsGroupped groups, DateTime? newestLastModified)
        {
        }

        /// <summary>
        /// The parameter markers of the fields, comma separated, for a VALUES list.
        /// </summary>
        protected string PrepareFieldsParameterNames(IEnumerable<string> fields)
        {
            // Markers come in the same order as the fields, matching the column list that
            // InsertRecords builds from the same keys.
            return string.Join(",", fields.Select(PrepareFieldForParameter));
        }

        protected override bool ExecuteOutputGeneralProduction(RemoteDataGeneralProduction remoteData, ref DateTime? lastDateTime)
        {
            // Select is lazy, so each Row is built while InsertRecords walks the records. An
            // exception while building one therefore stops the inserts there and is reported by
            // that method's catch.
            var records = remoteData.Select(gp => new Row
            {
                { "MachineCode", gp.MachineCode },
                { "MachineName", gp.MachineName },
                { "DeviceName", gp.DeviceName },
                { "WorkOrder", gp.WorkOrder },
                { "ReferenceCode", gp.ReferenceCode },
                { "PhaseCode", gp.PhaseCode },
                { "PhaseDescription", gp.PhaseDescription },
                { "WorkerCode", gp.WorkerCode },
                { "WorkerName", gp.WorkerName },
                { "StartDate", gp.StartDate },
                { "EndDate", gp.EndDate },
                { "Duration", gp.Duration },
                { "Quantity", gp.Quantity },
                { "CountOK", gp.CountOK },
                { "CountNG", gp.CountNG },
                { "ReportedQuantity", gp.ReportedQuantity },
                { "ReportedCountOK", gp.ReportedCountOK },
                { "ReportedCountNG", gp.ReportedCountNG },
                { "PreparationTime", gp.PreparationTime },
                { "PreparationPieces", gp.PreparationPieces },
                { "PlannedPieces", gp.PlannedPieces },
                { "CycleTime", gp.CycleTime },
                { "IdealCycleTime", gp.IdealCycleTime },
                { "NumberOfStops", gp.NumberOfStops },
                { "Oee", gp.Oee },
                { "IsProduction", gp.IsProduction },
                { "WOExternalCode", gp.WOExternalCode },
                { "MachineExternalCode", gp.MachineExternalCode }
            });
            if (!InsertRecords("GeneralProduction", records))
            {
                return false;
            }

            // The last record's EndDate becomes the watermark, which is the newest only when the
            // records are ordered by EndDate; an empty set, or a last run with a null EndDate,
            // yields null.
            lastDateTime = remoteData.LastOrDefault()?.EndDate;
            return true;
        }

        protected override bool ExecuteOutputUsers(RemoteDataUsers remoteData, ref DateTime? lastDateTime)
        {
            // Id goes to the KeyId column and the claims are joined into one comma-separated text
            // value.
            var records = remoteData.Select(u => new Row
            {
                { "KeyId", u.Id },
                { "UserName", u.UserName },
                { "Name", u.Name },
                { "Email", u.Email },
                { "IsActive", u.IsActive },
                { "LanguageId", u.LanguageId },
                { "PhoneNumber", u.PhoneNumber },
                { "WorkerCode", u.WorkerCode },
                { "Updated", u.Updated },
                { "Claims", string.Join(",", u.Claims) }
            });
            if (!InsertRecords("Users", records))
            {
                return false;
            }

            // The watermark is the last record's Updated, so a later record with an older Updated
            // would move it back.
            lastDateTime = remoteData.LastOrDefault()?.Updated;
            return true;
        }

        protected override bool ExecuteOutputMachines(RemoteDataMachines remoteData, ref DateTime? lastDateTime)
        {
            // Comment goes to the Observations column and Id to KeyId; the other columns keep the
            // property names.
            var records = remoteData.Select(m => new Row
            {
                { "KeyId", m.Id },
                { "Name", m.Name },
                { "Created", m.Created },
                { "Updated", m.Updated },
                { "Model", m.Model },
                { "MachineUse", m.MachineUse },
                { "Observations", m.Comment },
                { "OrderNumber", m.OrderNumber },
                { "TimeToStop", m.TimeToStop },
                { "TargetNumber", m.TargetNumber },
                { "MeasureUnitId", m.MeasureUnitId },
                { "TimeToSuggestStop", m.TimeToSuggestStop },
                { "Code", m.Code },
                { "ExternalCode", m.ExternalCode }
            });
            if (!InsertRecords("Machines", records))
            {
                return false;
            }

            lastDateTime = remoteData.LastOrDefault()?.Updated;
            return true;
        }

        /// <summary>
        /// One INSERT per record, with the values as parameters. A failure is reported and
        /// returns false; the records inserted before it stay.
        /// </summary>
        private bool InsertRecords(string table, IEnumerable<Row> records)
        {
            try
            {
                foreach (var record in records)
                {
                    using (var cmd = mConnection.CreateCommand())
                    {
                        // Table and column names are joined into the text from the code's own
                        // constants; only the values travel as parameters. A Users record gives
                        // text starting "INSERT INTO Users(KeyId,UserName,".
                        cmd.CommandText = "INSERT INTO " + table + "(" + string.Join(",", record.Keys) + ") VALUES(" + PrepareFieldsParameterNames(record.Keys) + ")";
                        foreach (var field in record)
                        {
                            // Positional markers need the parameters in the same order as the
                            // column list; both are taken from this record.
                            cmd.Parameters.Add(CreateParameter(field.Key, field.Value));
                        }
                        cmd.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Delegate?.OnException(ex, "Error saving to table " + table);
                return false;
            }
        }

        public override void Dispose()
        {
            // Setting the field to null makes a second Dispose, or one after a failed Open, do
            // nothing.
            if (mConnection != null)
            {
                mConnection.Dispose();
                mConnection = null;
            }
        }
    }
}
