/*
 * Reads delimited text files into rows keyed by the header names, and writes general production,
 * users and machines as delimited text using the separator set on the CSV data source. On input
 * the first line is the header, and each later line is split into the same number of fields and
 * stored under those names. On output a header line comes first, then one line per record, and
 * every value passes through Clean so that a value holding the separator cannot shift the columns.
 * When OutputType is Dorvotix, production takes the Gesin path instead: one file per record, made
 * of tagged lines FAB, OPE and optionally DEF and PAR. Reading splits on every character of the
 * separator string, while writing joins with its first character only.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace econnect.sync
{
    public class ConnectionCsv : ConnectionFiles
    {
        #region Specific methods used to output for a Gesin format

        /// <summary>
        /// Rejection type code written on the DEF line when a record has a nonzero NG count but no
        /// itemised rejections.
        /// </summary>
        private const string CodigoTipoDefecto = "PNOK";

        /// <summary>
        /// Writes each production record that passes the filter to its own numbered file. Always
        /// returns true; a failed file is reported through Delegate and ends the loop, so that
        /// record and the later ones are written on the next run.
        /// </summary>
        protected bool ExecuteOutputGeneralProductionGesin(RemoteDataGeneralProduction remoteData,
            ref DateTime? lastDateTime)
        {
            // Counts only the files actually written in this call, so skipped records take no
            // number. The prefix increment makes the first file end in 001.txt, and the "000"
            // format turns 12 into "012".
            var i = 0;
            foreach (var gp in remoteData)
            {
                // Only send if there has been some production
                if (!gp.IsProduction && gp.ReportedQuantity <= 0 && gp.ReportedCountNG <= 0) continue;
                // Set before the try so that the catch message has a value even when building the
                // name itself throws.
                var fileName = string.Empty;

                try
                {
                    // The base name comes from the whole collection and is fetched again for each
                    // record. The counter is then appended, so the third written record gets the
                    // base name followed by "003.txt".
                    var baseFileName = GetGeneralProductionFilename(remoteData);
                    fileName = baseFileName + (++i).ToString("000") + ".txt";

                    // The file goes into the mSource folder, and FileMode.Create overwrites any
                    // existing file with the same name.
                    using (var fsm = new FileStream(Path.Combine(mSource, fileName),
                        FileMode.Create, FileAccess.ReadWrite, FileShare.Write))
                    using (var sw = new StreamWriter(fsm, System.Text.Encoding.Default))
                    {
                        SaveOutputToFileGesin(sw, gp);
                    }

                    // Runs only after the using blocks have closed the file, so lastDateTime moves
                    // to this record's end date only once its file is complete.
                    lastDateTime = gp.EndDate;
                }
                catch (Exception e)
                {
                    // The exception is reported, and the records from this one on wait for the
                    // next run, so lastDateTime does not pass a record that was not written.
                    Delegate?.OnException(e, "Error writing file '" + fileName + "'");
                    break;
                }
            }

            return true;
        }

        /// <summary>
        /// Graba en el fichero Csv, los datos recibidos en formato Gesin
        /// </summary>
        /// <param name="sw">Streamwriter a grabar</param>
        /// <param name="gp">Objeto que contiene los datos a serializar</param>
        private void SaveOutputToFileGesin(StreamWriter sw, MachineGeneralProduction gp)
        {
            // Gesin lines use only the first character of the configured separator, so Separator
            // needs at least one character here.
            var separador = ParseSeparator(DataSourceCsv.Separator)[0].ToString();
            //FAB;<CodMaquina>;<OF>;<CodigoFase>;<FechaHoraInicio>;<FechaHoraFin>;<CantidadReportada>;
            var line = new List<string>
            {
                "FAB",
                gp.MachineName,
                gp.WorkOrder,
                gp.PhaseCode,
                gp.StartDate.ToString("dd/MM/yyyy HH:mm"),
                gp.EndDate.Value.ToString("dd/MM/yyyy HH:mm"),
                gp.ReportedQuantity.ToString(),
            };
            // Writes the FAB line. Dates use dd/MM/yyyy HH:mm, and the quantity uses the current
            // culture. EndDate must have a value. Example: with separator ";", work order "A;B"
            // becomes "A B".
            sw.WriteLine(string.Join(separador, line.Select(x => Clean(x, separador))));

            // Writes the OPE line with the worker code; a null code becomes an empty field through
            // Clean.
            line = new List<string>
            { // OPE;<CodigoOperario>
                "OPE", gp.WorkerCode
            };
            
            sw.WriteLine(string.Join(separador, line.Select(x => Clean(x, separador))));

            //Calcular defectos
            double totalNg;
            // Itemised rejections win when there are any. Example: counts 1.5 and 2 give 3.5.
            // Otherwise ReportedCountNG is used after rounding to 6 decimals, so 0.0000001 rounds
            // to 0 and no DEF line is written.
            if (gp.Rejections != null && gp.Rejections.Count > 0)
                totalNg = gp.Rejections.Sum(x => x.Count);
            else
                totalNg = Math.Round(gp.ReportedCountNG, 6);

            if (totalNg > 0)
            {
                // The DEF line carries code and count pairs after its tag, for example
                // DEF;R1;1.5;R2;2.
                line = new List<string> { "DEF" };
                if (gp.Rejections != null && gp.Rejections.Count > 0)
                {
                    foreach (var r in gp.Rejections)
                    {
                        line.Add(r.RejectionTypeCode);
                        // "0.######" drops trailing zeros, so 2.0 is written as "2" and 1.25 as
                        // "1.25". No culture is passed, so the decimal mark follows the current
                        // culture.
                        line.Add(Math.Round(r.Count, 6).ToString("0.######"));
                    }
                }
                else
                {
                    // Without itemised rejections a single pair is written with the default code,
                    // for example DEF;PNOK;3.
                    line.Add(CodigoTipoDefecto);
                    line.Add(Math.Round(totalNg, 6).ToString("0.######"));
                }

                sw.WriteLine(string.Join(separador, line.Select(x => Clean(x, separador))));
            }

            //Do not generate stop (PNI) if it rounds to zero
            if (Math.Round(gp.StopsTime, 2) > 0)
            {
                // Writes the PAR line with the fixed stop type PNI and the stop time rounded to 2
                // decimals. Example: 1.256 becomes "1.26", while 0.004 rounds to 0 and produces no
                // line.
                line = new List<string>
                {// PAR;<TipoParada>;<DuracionParada>
                    "PAR",
                    "PNI",
                    Math.Round(gp.StopsTime, 2).ToString("0.##")
                };

                sw.WriteLine(string.Join(separador, line.Select(x => Clean(x, separador))));
            }

        }

        #endregion

        /// <summary>
        /// Casts the base DataSource on every use. It throws InvalidCastException if the data
        /// source passed to the constructor is not a DataSourceFilesCsv.
        /// </summary>
        private DataSourceFilesCsv DataSourceCsv => (DataSourceFilesCsv) DataSource;

        public ConnectionCsv(DataSourceFiles dataSource, ISyncDelegate del)
            : base(dataSource, del)
        {
        }

        protected override string GetDefaultSearchPattern()
        {
            return "*.csv";
        }

        /// <summary>
        /// Needs a header line: an empty stream passes null to ParseHeader. Splitting is plain, so
        /// quotes are not treated specially, and a quoted value holding the separator is split into
        /// extra fields.
        /// </summary>
        protected override Rows ProcessInputFile(FileStream fileStream)
        {
            var rows = new Rows();
            using (var sr = new StreamReader(fileStream))
            {
                var separators = ParseSeparator(DataSourceCsv.Separator);

                var line = sr.ReadLine();
                // Header values become the field names exactly as written, including any
                // surrounding spaces.
                var fieldNames = ParseHeader(separators, line);

                while (!sr.EndOfStream)
                {
                    // Read line
                    line = sr.ReadLine();

                    // Process line
                    var row = ParseLine(separators, fieldNames, line);

                    // Add row
                    if (row != null)
                    {
                        rows.Add(row);
                    }
                }
            }

            return rows;
        }

        protected override string GetOutfileFileExtension()
        {
            return ".csv";
        }

        /// <summary>
        /// The Dorvotix output type selects the per-record Gesin writer; any other type is handled
        /// by the base class.
        /// </summary>
        protected override bool ExecuteOutputGeneralProduction(RemoteDataGeneralProduction remoteData,
            ref DateTime? lastDateTime)
        {
            if (DataSourceCsv.OutputType == CsvOutputType.Dorvotix)
            {
                return ExecuteOutputGeneralProductionGesin(remoteData, ref lastDateTime);
            }

            return base.ExecuteOutputGeneralProduction(remoteData, ref lastDateTime);
        }

        /// <summary>
        /// Disposing the StreamWriter also closes the FileStream it wraps. Encoding.Default depends
        /// on the platform the program runs on.
        /// </summary>
        protected override void SaveOutputToFile(FileStream fileStream, RemoteDataGeneralProduction remoteData)
        {
            using (var sw = new StreamWriter(fileStream, System.Text.Encoding.Default))
            {
                sw.WriteLine(GenerateOutputGeneralProductionHeader());

                foreach (var d in remoteData)
                {
                    sw.WriteLine(FormatOutputData(d));
                }
            }
        }

        protected override void SaveOutputToFile(FileStream fileStream, RemoteDataUsers remoteData)
        {
            using (var sw = new StreamWriter(fileStream, System.Text.Encoding.Default))
            {
                sw.WriteLine(GenerateOutputUsersHeader());

                foreach (var d in remoteData)
                {
                    sw.WriteLine(FormatOutputData(d));
                }
            }
        }

        protected override void SaveOutputToFile(FileStream fileStream, RemoteDataMachines remoteData)
        {
            using (var sw = new StreamWriter(fileStream, System.Text.Encoding.Default))
            {
                sw.WriteLine(GenerateOutputMachinesHeader());

                foreach (var m in remoteData)
                {
                    sw.WriteLine(FormatOutputData(m));
                }
            }
        }

        /// <summary>
        /// Each character is a separate separator. With ";," reading splits on either character,
        /// while writing uses only ";".
        /// </summary>
        private char[] ParseSeparator(string separator)
        {
            return separator.ToCharArray();
        }

        private string[] ParseHeader(char[] separators, string line)
        {
            return line.Split(separators).ToArray();
        }

        private Row ParseLine(char[] separators, string[] fieldNames, string line)
        {
            var values = line.Split(separators);
            // The count check rejects the whole file. Example: with header a;b;c, the line "1;2"
            // throws, and the message includes the line text.
            if (values.Length != fieldNames.Length)
            {
                throw new Exception("Invalid CSV file => number of fields different from header => " + line);
            }

            var record = new Row();
            for (var i = 0; i < fieldNames.Length; i++)
            {
                record.SetValue(fieldNames[i], values[i]);
            }

            return record;
        }

        /// <summary>
        /// Null becomes an empty field. Each occurrence of the separator is replaced by a space, or
        /// by "-" when the separator is itself a space, so a cleaned value can never add a column.
        /// Other characters, line breaks included, are left as they are.
        /// </summary>
        private string Clean(string s, string separator)
        {
            if (s == null)
                return string.Empty;
            // change any instances of our separator with an escaped character.
            var separatorReplacement = " ";
            if (separator == " ")
                separatorReplacement = "-";

            return s.Replace(separator, separatorReplacement);
        }

        private string GenerateOutputGeneralProductionHeader()
        {
            var separators = ParseSeparator(DataSourceCsv.Separator);

            // The order of these names must match the value order in
            // FormatOutputData(MachineGeneralProduction). The names themselves are not cleaned.
            var fieldNames = new string[]
            {
                // MachineGeneralProduction
                "MachineCode",
                "MachineName",
                "DeviceName",
                "WorkOrder",
                "ReferenceCode",
                "PhaseCode",
                "PhaseDescription",
                "WorkerCode",
                "WorkerName",
                "StartDate",
                "EndDate",
                "Duration",
                "Quantity",
                "CountOK",
                "CountNG",
                "ReportedQuantity",
                "ReportedCountOK",
                "ReportedCountNG",
                "PreparationTime",
                "PreparationPieces",
                "PlannedPieces",
                "CycleTime",
                "IdealCycleTime",
                "NumberOfStops",
                "Oee",
                "IsProduction",
                "WOExternalCode",
                "MachineExternalCode"
            };

            return string.Join(separators[0].ToString(), fieldNames);
        }

        private string FormatOutputData(MachineGeneralProduction gp)
        {
            var separators = ParseSeparator(DataSourceCsv.Separator);

            // Dates use yyyy-MM-ddTHH:mm:ss with no zone. Most numbers use the invariant culture,
            // so the decimal mark is always "." here; PreparationTime and NumberOfStops use their
            // default ToString. EndDate must have a value.
            var fieldValues = new string[]
            {
                gp.MachineCode,
                gp.MachineName,
                gp.DeviceName,
                gp.WorkOrder,
                gp.ReferenceCode,
                gp.PhaseCode,
                gp.PhaseDescription,
                gp.WorkerCode,
                gp.WorkerName,
                gp.StartDate.ToString("yyyy-MM-ddTHH:mm:ss"),
                gp.EndDate.Value.ToString("yyyy-MM-ddTHH:mm:ss"),
                gp.Duration.ToString("0.######", CultureInfo.InvariantCulture),
                gp.Quantity.ToString("0.######", CultureInfo.InvariantCulture),
                gp.CountOK.ToString("0.######", CultureInfo.InvariantCulture),
                gp.CountNG.ToString("0.######", CultureInfo.InvariantCulture),
                gp.ReportedQuantity.ToString("0.######", CultureInfo.InvariantCulture),
                gp.ReportedCountOK.ToString("0.######", CultureInfo.InvariantCulture),
                gp.ReportedCountNG.ToString("0.######", CultureInfo.InvariantCulture),
                gp.PreparationTime.ToString(),
                gp.PreparationPieces.ToString("0.######", CultureInfo.InvariantCulture),
                gp.PlannedPieces.ToString("0.######", CultureInfo.InvariantCulture),
                gp.CycleTime.ToString("0.######", CultureInfo.InvariantCulture),
                gp.IdealCycleTime.ToString("0.######", CultureInfo.InvariantCulture),
                gp.NumberOfStops.ToString(),
                gp.Oee.ToString("0.######", CultureInfo.InvariantCulture),
                (gp.IsProduction ? "Y" : "N"),
                gp.WOExternalCode,
                gp.MachineExternalCode
            };
            var separator = separators[0].ToString();
            return string.Join(separator, fieldValues.Select(x => Clean(x, separator)));
        }

        private string GenerateOutputUsersHeader()
        {
            var separators = ParseSeparator(DataSourceCsv.Separator);

            var fieldNames = new string[]
            {
                "KeyId",
                "UserName",
                "Name",
                "Email",
                "IsActive",
                "LanguageId",
                "PhoneNumber",
                "WorkerCode",
                "Updated",
                "Claims"
            };

            return string.Join(separators[0].ToString(), fieldNames);
        }

        private string FormatOutputData(User u)
        {
            var separators = ParseSeparator(DataSourceCsv.Separator);

            // Claims are joined with commas before cleaning. If the separator is a comma, Clean
            // turns those commas into spaces, so claims "a" and "b" are written as "a b".
            var fieldValues = new string[]
            {
                u.Id,
                u.UserName,
                u.Name,
                u.Email,
                (u.IsActive ? "Y" : "N"),
                u.LanguageId.ToString(),
                u.PhoneNumber,
                u.WorkerCode,
                u.Updated.ToString("yyyy-MM-ddTHH:mm:ss"),
                string.Join(",", u.Claims)
            };
            var separator = separators[0].ToString();
            return string.Join(separator, fieldValues.Select(x => Clean(x, separator)));
        }

        private string GenerateOutputMachinesHeader()
        {
            var separators = ParseSeparator(DataSourceCsv.Separator);

            // Kept in the same order as FormatOutputData(Machine). Note that the "Observations"
            // column is filled from m.Comment.
            var fieldNames = new string[]
            {
                "KeyId",
                "Name",
                "Created",
                "Updated",
                "Model",
                "MachineUse",
                "Observations",
                "OrderNumber",
                "TimeToStop",
                "TargetNumber",
                "MeasureUnitId",
                "TimeToSuggestStop",
                "Code",
                "ExternalCode",
            };

            return string.Join(separators[0].ToString(), fieldNames);
        }

        private string FormatOutputData(Machine m)
        {
            var separators = ParseSeparator(DataSourceCsv.Separator);

            var fieldValues = new string[]
            {
                m.Id,
                m.Name,
                m.Created.ToString("yyyy-MM-ddTHH:mm:ss"),
                m.Updated.ToString("yyyy-MM-ddTHH:mm:ss"),
                m.Model,
                m.MachineUse,
                m.Comment,
                m.OrderNumber,
                m.TimeToStop.ToString(),
                m.TargetNumber.ToString(),
                m.MeasureUnitId,
                m.TimeToSuggestStop.ToString(),
                m.Code,
                m.ExternalCode
            };
            var separator = separators[0].ToString();
            return string.Join(separator, fieldValues.Select(x => Clean(x, separator)));
        }
    }
}
