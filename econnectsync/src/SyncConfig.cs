/*
 * Loads the synchronization settings from an XML file placed beside the entry assembly, validates
 * them and saves them back. Load deserializes the file and then applies a series of checks in
 * turn. The first check that fails reports its error through the delegate, sets Data to null and
 * returns false, so a later Sync.Execute stops at its null Data check. When the file is missing, a
 * demo file with placeholder values is written next to it instead. Save serializes whatever Data
 * holds, which Sync.Execute relies on to keep refreshed tokens.
 */
using Raldanor.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace econnect.sync
{
    public class SyncConfig
    {
        private ISyncDelegate _delegate;

        public string Filename { get; private set; }
        public SyncConfigData Data { get; set; }

        /// <summary>
        /// These are false when the items are null as well as when the array is empty; Load
        /// requires at least one of the two to be true.
        /// </summary>
        public bool HasInput => Data?.Input != null && Data.Input.Length > 0;
        public bool HasOutput => Data?.Output != null && Data.Output.Length > 0;

        private XmlSerializer _serializer = new XmlSerializer(typeof(SyncConfigData));

        public SyncConfig(string filename, ISyncDelegate del)
        {
            _delegate = del;
            // Path.Combine returns filename unchanged when it is already an absolute path; a
            // relative name is placed in the folder that Common.GetAssemblyPath gives for the
            // entry assembly.
            this.Filename = Path.Combine(Common.GetAssemblyPath(Assembly.GetEntryAssembly()), filename);
        }

        public bool Load()
        {
            if (string.IsNullOrWhiteSpace(Filename) || !File.Exists(Filename))
            {
                string error = $"File {Filename} not found!";

                // The demo file is written only when it does not already exist, so an edited demo
                // is never overwritten; Load still returns false either way.
                var demoConfig = new SyncConfig("config-demo.xml", _delegate);
                if (!File.Exists(demoConfig.Filename))
                {
                    demoConfig.FillWithDemoData();
                    demoConfig.Save();
                    error += " Generated config-demo.xml";
                }

                // _delegate is used here without a null check, so Load needs a delegate in order
                // to report this error.
                _delegate.OnError(error);
                return false;
            }

            try
            {
                using (var fs = new FileStream(Filename, FileMode.Open))
                {
                    // A file that does not match the SyncConfigData shape makes Deserialize throw,
                    // and the catch below turns that into a false result.
                    Data = (SyncConfigData)_serializer.Deserialize(fs);
                }

                // The demo file's RefreshToken contains "e-connect", so a generated demo config
                // fails here until a real token replaces the placeholder.
                if (string.IsNullOrWhiteSpace(Data.Auth.RefreshToken)
                    || Data.Auth.RefreshToken.Contains("e-connect"))
                {
                    Data = null;
                    _delegate.OnError("Invalid RefreshToken");
                    return false;
                }
                if (Data.DataSources == null || Data.DataSources.Length == 0)
                {
                    Data = null;
                    _delegate.OnError("DataSources must be defined");
                    return false;
                }
                if (!HasInput && !HasOutput)
                {
                    Data = null;
                    _delegate.OnError("At least one Input or Output item must be defined");
                    return false;
                }

                // Ids 1, 2, 2 give two distinct values against three sources, so the duplicate is
                // rejected.
                var dataSourcesIds = Data.DataSources.Select(x => x.Id).Distinct().ToArray();
                if (dataSourcesIds.Length != Data.DataSources.Length)
                {
                    Data = null;
                    _delegate.OnError("Detected duplicated data source id");
                    return false;
                }

                // A CSV source needs a non-blank Separator; other source types are not checked
                // here.
                if (Data.DataSources.Any(x => x is DataSourceFilesCsv && string.IsNullOrWhiteSpace(((DataSourceFilesCsv)x).Separator)))
                {
                    Data = null;
                    _delegate.OnError("Separator for DataSourceFilesCsv is missing");
                    return false;
                }

                List<int> inputDataSourceIds = Data.Input?.Select(x => x.DataSourceId).Distinct().ToList();
                List<int> outputDataSourceIds = Data.Output?.Select(x => x.DataSourceId).Distinct().ToList();
                // Every DataSourceId used by an input or output item must match a defined source:
                // with sources 1 to 3, an item pointing at 4 fails. Sync.Execute relies on this
                // when it looks sources up by id.
                if (!ValidateDataSourcesId(dataSourcesIds, inputDataSourceIds)
                    || !ValidateDataSourcesId(dataSourcesIds, outputDataSourceIds))
                {
                    Data = null;
                    _delegate.OnError("Detected invalid data source id");
                    return false;
                }

                if (HasInput)
                {
                    // Each source is paired with each input item. Pairs with matching ids whose
                    // source type is Files yield that source's folder, and each distinct folder
                    // must exist at load time.
                    var inputFilesFolders = Data.DataSources.SelectMany(ds => Data.Input, (ds, i) => new { ds, i })
                                                            .Where(a => a.ds.Id == a.i.DataSourceId && a.ds.Type == DataSourceType.Files)
                                                            .Select(a => a.ds.Source)
                                                            .Distinct().ToList();
                    foreach (string path in inputFilesFolders)
                    {
                        if (!Directory.Exists(path))
                        {
                            Data = null;
                            _delegate.OnError($"Input path not found => {path}");
                            return false;
                        }
                    }
                }

                if (HasOutput)
                {
                    // This is the same check for the folders of file sources used by output items.
                    var outputFilesFolders = Data.DataSources.SelectMany(ds => Data.Output, (ds, o) => new { ds, o })
                                                             .Where(a => a.ds.Id == a.o.DataSourceId && a.ds.Type == DataSourceType.Files)
                                                             .Select(a => a.ds.Source)
                                                             .Distinct().ToList();
                    foreach (string path in outputFilesFolders)
                    {
                        if (!Directory.Exists(path))
                        {
                            Data = null;
                            _delegate.OnError($"Output path not found => {path}");
                            return false;
                        }
                    }
                }

                // The trigger is checked after the sources, so a config with both kinds of error
                // reports the source error first.
                if (Data.Trigger == null)
                {
                    Data = null;
                    _delegate.OnError("Trigger must be defined");
                    return false;
                }

                // Every trigger except Once needs a parameter, such as the cron expression used
                // for Schedule.
                if (Data.Trigger.Type != SyncConfigTriggerType.Once && string.IsNullOrWhiteSpace(Data.Trigger.Parameter))
                {
                    Data = null;
                    _delegate.OnError("Invalid Trigger paràmeter");
                    return false;
                }

                // FileDetected requires every input source to be a folder source. inputDataSourceIds
                // is null when there is no input.
                if (Data.Trigger.Type == SyncConfigTriggerType.FileDetected && inputDataSourceIds != null
                    && Data.DataSources.Any(x => inputDataSourceIds.Contains(x.Id) && x.Type != DataSourceType.Files))
                {
                    Data = null;
                    _delegate.OnError("FileDetected trigger cannot be used with Input DataSources of type other than Files");
                    return false;
                }

                // Both lists are kept sorted by OrderPos from here on; OrderBy is stable, so items
                // sharing an OrderPos keep their order from the file.
                Data.Input = Data.Input?.OrderBy(x => x.OrderPos).ToArray();
                Data.Output = Data.Output?.OrderBy(x => x.OrderPos).ToArray();
            }
            catch (Exception e)
            {
                // An exception in any of the checks also leaves Data null.
                Data = null;
                _delegate?.OnException(e, null);
                return false;
            }

            return true;
        }

        private bool ValidateDataSourcesId(int[] validDataSourceIds, List<int> checkDataSourceIds)
        {
            // A null list, as when no items of that kind exist, passes as well.
            if (checkDataSourceIds == null || checkDataSourceIds.Count == 0) return true;   // Empty is valid

            // The check fails when any id is missing from the valid set; the caller's Distinct has
            // already removed repeated ids.
            return checkDataSourceIds.Where(si => !validDataSourceIds.Contains(si)).Count() == 0;
        }

        public bool Save()
        {
            // Only a blank Filename returns false; a write that throws is reported to the
            // delegate, and the method still returns true.
            if (string.IsNullOrWhiteSpace(Filename)) return false;

            try
            {

                // StreamWriter creates the file or overwrites its whole content.
                using (TextWriter tw = new StreamWriter(Filename))
                {
                    _serializer.Serialize(tw, Data);
                }
            }
            catch (Exception e)
            {
                _delegate?.OnException(e, null);
            }

            return true;
        }

        public void FillWithDemoData()
        {
            // Every connection string, path and query in the demo data is a placeholder in braces
            // for the user to replace.
            var listDataSource = new List<DataSource>
            {
                new DataSourceDatabase { Id=1, Name = "ODBC Sample", DatabaseType = DataSourceDatabaseType.Odbc,
                                         Source = "Dsn={ODBC DSN Name}" },
                new DataSourceDatabase { Id=2, Name = "SQL Server Sample", DatabaseType = DataSourceDatabaseType.SqlServer,
                                         Source = "Server={Server Address};Database={Database Name};User Id={Username};Password={Password};" },
                new DataSourceFilesCsv { Id=3, Name = "File Sample", Format = DataSourceFilesFormat.Csv, Separator = ";",
                                         Source = "{Path to CSV files}" },
            };

            var listInput = new List<SyncItemInput>
            {
                new SyncItemInput { Name = "ODBC: References", DataType = SyncDataTypeInput.Reference, DataSourceId = 1, OrderPos = 0,
                                    LastModified = null, Expression = "{Query to find References}" },
                new SyncItemInput { Name = "SQL Server: Work Orders", DataType = SyncDataTypeInput.WorkOrder, DataSourceId = 2, OrderPos = 1,
                                    LastModified = null, Expression = "{Query to find Work Orders}" },
                new SyncItemInput { Name = "CSV File: Work Orders", DataType = SyncDataTypeInput.WorkOrder, DataSourceId = 3, OrderPos = 2,
                                    LastModified = null, Expression = "{Filter to apply when searching for files. Ex: am*.csv}" }
            };

            var listOutput = new List<SyncItemOutput>
            {
                new SyncItemOutput { Name = "ODBC: General Production", DataType = SyncDataTypeOutput.GeneralProduction, DataSourceId = 1, OrderPos = 0, LastModified = null },
                new SyncItemOutput { Name = "SQL Server: General Production", DataType = SyncDataTypeOutput.GeneralProduction, DataSourceId = 2, OrderPos = 1, LastModified = null },
                new SyncItemOutput { Name = "CSV File: General Production", DataType = SyncDataTypeOutput.GeneralProduction, DataSourceId = 3, OrderPos = 2, LastModified = null }
            };


            // An empty AccessToken with no expiry means the first Sync.Execute with this config
            // requests a new token before doing anything else.
            Data = new SyncConfigData
            {
                Auth = new SyncConfigDataAuth { RefreshToken = "{e-connect RefreshToken}", AccessToken = string.Empty, ExpiresUtc = null },
                Trigger = new SyncConfigTrigger { Type = SyncConfigTriggerType.Schedule, Parameter = "0 0/10 * * * ?" },
                DataSources = listDataSource.ToArray(),
                Input = listInput.ToArray(),
                Output = listOutput.ToArray()
            };
        }
    }
}
