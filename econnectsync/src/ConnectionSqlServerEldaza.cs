/*
 * Exports machine general-production records into the E_VALESP table of a SQL Server database,
 * with one INSERT per record. Before the loop it reads the highest "30F" registration code already
 * stored in E_VALESP or E_VALESH, and each inserted row then takes the next number, so codes keep
 * rising across runs. AddOutputGeneralProductionParameters fills each command: it reshapes the
 * work order, splits start and end into date and time, and picks the operation fields.
 * GetGeneratedQuery renders the command with its values inlined for the debug log.
 */
namespace econnect.sync
{
    using System;
    using System.Data.Common;
    using System.Collections.Generic;

    public class ConnectionSqlServerEldaza : ConnectionSqlServer
    {
        /// <summary>
        /// Prefix of every registration code written here and searched for in
        /// BuscarUltimCodiRegistre, where its length is cut off before the numeric part is parsed.
        /// </summary>
        private const string PrefixCodi = "30F";

        #region Constructor

        public ConnectionSqlServerEldaza(DataSourceDatabase dataSource, ISyncDelegate del)
            : base(dataSource, del)
        {
        }

        #endregion

        #region Private methods

        protected override bool ExecuteOutputGeneralProduction(RemoteDataGeneralProduction remoteData, ref DateTime? lastDateTime)
        {
            Delegate?.OnDebug("In ExecuteOutputGeneralProduction");
            try
            {
                MachineGeneralProduction item;

                // Create List with the SQL fields
                List<String> fieldsList = new List<String>() { "ORDEN", "CCOSTE", "OPERACION", "FECHAINI", "HORAINI",
                        "FECHAFIN", "HORAFIN", "EMPLEADO", "NOMBREEMP", "MINUTOS", "CANTIDAD", "NOMBREOPE", "REGISTRO" };
                // Create the parameter names for the INSERT query
                string fields = PrepareFieldsParameterNames(fieldsList);

                // Get the the last registre ID
                long lastcodiregistre = BuscarUltimCodiRegistre();
                // Records are inserted in list order, and lastDateTime takes each item's EndDate
                // only after its INSERT has run. After a failure it therefore holds the end date
                // of the last row actually written.
                for (int i = 0; i < remoteData.Count; i++)
                {
                    item = remoteData[i];

                    // Create the query
                    String query = "INSERT INTO [E_VALESP](" + String.Join(",", fieldsList) + ") VALUES(" + fields + ")";


                    using (DbCommand dbCommand = mConnection.CreateCommand())
                    {
                        // Generate sql
                        dbCommand.CommandText = query;
                        // The counter is incremented before formatting. If the highest stored code
                        // is 30F00000042, the first row gets 30F00000043 and the next gets
                        // 30F00000044.
                        AddOutputGeneralProductionParameters(dbCommand, item, PrefixCodi + (++lastcodiregistre).ToString("00000000"));

                        Delegate?.OnDebug($"SQL INSERT to Eldaza ERP: {GetGeneratedQuery(dbCommand)}");

                        //Execute to database
                        dbCommand.ExecuteNonQuery();

                        // Update date
                        lastDateTime = item.EndDate;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception stops the remaining inserts and is passed to Delegate.OnException.
                // The method still returns true.
                Delegate?.OnException(ex, "Error saving to database");
            }
            return true;
        }

        private long BuscarUltimCodiRegistre()
        {
            long lastcodiregistre = 0;
            using (DbCommand dbCommand = mConnection.CreateCommand())
            {
                // MAX works on the text because every matching code has the same prefix and width,
                // so text order equals numeric order. The table the export writes to is read too,
                // so the codes of earlier runs are seen.
                dbCommand.CommandText = "SELECT MAX(REGISTRO) FROM (SELECT REGISTRO FROM [E_VALESP] UNION ALL SELECT REGISTRO FROM [E_VALESH]) R WHERE REGISTRO LIKE '30F%'";
                using (DbDataReader dr = dbCommand.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        if (dr.IsDBNull(0))
                            return 0;
                        // Strips the prefix and parses the rest, e.g. "30F00000042" gives 42. A
                        // NULL maximum or a remainder that is not a number makes the method return
                        // 0, so numbering restarts at 1.
                        if (!long.TryParse(dr.GetString(0).Substring(PrefixCodi.Length), out lastcodiregistre))
                            return 0;
                    }
                }
            }
            return lastcodiregistre;
        }

        /// <summary>
        /// Add <see cref="MachineGeneralProduction"/> parameters to the <see cref="DbCommand"/>
        /// </summary>
        /// <param name="command"><see cref="DbCommand"/> to add the parameters</param>
        /// <param name="gp"><see cref="MachineGeneralProduction"/> operator production</param>
        private void AddOutputGeneralProductionParameters(DbCommand command, MachineGeneralProduction gp, string codiRegistre)
        {
            // Modify the ORDEN, if it has two '0' at the beginning, remove the first one.
            string workOrder = gp.WorkOrder;
            // Orders longer than seven characters that start with "00" lose one zero ("00123456"
            // becomes "0123456"). Any other order is left-padded to seven characters ("123"
            // becomes "0000123").
            if (workOrder.Length > 7 && workOrder.StartsWith("00"))
            {
                workOrder = workOrder.Substring(1);
            }
            else
            {
                workOrder = workOrder.PadLeft(7, '0');
            }
            command.Parameters.Add(CreateParameter("ORDEN", workOrder));
            command.Parameters.Add(CreateParameter("CCOSTE", gp.MachineExternalCode));
            command.Parameters.Add(CreateParameter("FECHAINI", gp.StartDate.Date));
            command.Parameters.Add(CreateParameter("HORAINI", gp.StartDate.TimeOfDay.ToString(@"hh\:mm")));
            // EndDate is cast from a nullable, so every exported record needs it set for this line
            // to run.
            command.Parameters.Add(CreateParameter("FECHAFIN", ((DateTime)gp.EndDate).Date));
            command.Parameters.Add(CreateParameter("HORAFIN", ((DateTime)gp.EndDate).TimeOfDay.ToString(@"hh\:mm")));
            command.Parameters.Add(CreateParameter("EMPLEADO", gp.WorkerCode));
            command.Parameters.Add(CreateParameter("NOMBREEMP", gp.WorkerName));
            // Rounds to two decimals and swaps any decimal comma from the current culture for a
            // dot. A Duration of 150 gives 2.5, which is sent as "2.5".
            command.Parameters.Add(CreateParameter("MINUTOS", Math.Round(gp.Duration / 60d, 2).ToString().Replace(',', '.')));
            command.Parameters.Add(CreateParameter("CANTIDAD", gp.ReportedCountOK));
            command.Parameters.Add(CreateParameter("REGISTRO", codiRegistre));

            //Add the FaseOperario
            if (gp.IsProduction)
            {
                command.Parameters.Add(CreateParameter("OPERACION", gp.PhaseCode));
                command.Parameters.Add(CreateParameter("NOMBREOPE", gp.PhaseDescription));
            }
            else
            {
                // Records that are not production get the fixed operation "01" named "PREPARACION"
                // instead of their own phase.
                command.Parameters.Add(CreateParameter("OPERACION", "01"));
                command.Parameters.Add(CreateParameter("NOMBREOPE", "PREPARACION"));
            }
        }

        private string GetGeneratedQuery(DbCommand dbCommand)
        {
            string query = dbCommand.CommandText;
            foreach (DbParameter item in dbCommand.Parameters)
            {
                // Each parameter name in the text is replaced by its value's ToString. The result
                // is a readable statement used only for logging, while the executed command keeps
                // its parameters.
                query = query.Replace(item.ParameterName, item.Value.ToString());
            }
            return query;
        }
        #endregion
    }
}
