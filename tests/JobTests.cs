/*
 * Drives the synchroniser end to end through its own classes. Most tests build a config in a
 * temporary Workspace and point it at the CloudApi test service and at files or databases reached
 * through Db. They then run one or more syncs and check three things: what the service received
 * through Items and Batches, the files or rows written, and what was saved back into the config,
 * such as rotated tokens and LastModified watermarks. Messages are checked in TestLog, either as
 * exact elements or by prefix. Tests that write config.xml into Paths.Bin delete it in finally
 * blocks, and trigger tests stop what they start in finally blocks, because those files and the
 * database tables are shared between tests.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace econnect.sync.tests
{
    /// <summary>
    /// One test a job of the program (../shared/PLAN.md), through its own classes.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Sets every flag in the low eight bits, so one input item asks for all input data types
        /// at once. The files test expects exactly one batch item per BatchTypes entry from it.
        /// </summary>
        private const SyncDataTypeInput AllInputTypes = (SyncDataTypeInput)0xFF;

        /// <summary>
        /// The batch types that one row carrying every input column must produce. The files test
        /// asserts that each holds a single item.
        /// </summary>
        private static readonly string[] BatchTypes =
            { "References", "Phases", "PhaseReferences", "Components", "WorkOrders", "Workers", "WorkOrderWorkers", "CycleTimes" };

        [Fact]
        public void StartWithoutConfigWritesTheDemoConfigOnceAndRefusesItUnedited()
        {
            var config = Path.Combine(Paths.Bin, "config.xml");
            var demo = Path.Combine(Paths.Bin, "config-demo.xml");
            // Both files are removed so that the first Start is the one that has to generate the
            // demo config.
            File.Delete(config);
            File.Delete(demo);
            TestLog.Clear();

            Assert.False(new SyncManager().Start());
            // Assert.Contains with a collection checks for an exact element, so this first message
            // must carry the "Generated" suffix.
            Assert.Contains($"File {config} not found! Generated config-demo.xml", TestLog.Messages);
            // The demo file now exists, so the second Start only reports the missing config, with
            // no suffix, and must not write the demo again.
            Assert.False(new SyncManager().Start());
            Assert.Contains($"File {config} not found!", TestLog.Messages);

            // The demo is used unedited, so loading it is expected to fail on its placeholder
            // refresh token rather than be accepted.
            File.Copy(demo, config);
            try
            {
                Assert.False(new SyncManager().Start());
                Assert.Contains("Invalid RefreshToken", TestLog.Messages);
            }
            finally
            {
                // Removed here because other tests write their own config.xml to the same
                // Paths.Bin folder.
                File.Delete(config);
            }
        }

        /// <summary>
        /// Each entry pairs the exact message expected in TestLog with one change that breaks a
        /// single rule in an otherwise valid config.
        /// </summary>
        public static IEnumerable<object[]> ConfigRules()
        {
            yield return new object[] { "Invalid RefreshToken", (Action<SyncConfigData>)(d => d.Auth.RefreshToken = " ") };
            yield return new object[] { "DataSources must be defined", (Action<SyncConfigData>)(d => d.DataSources = null) };
            yield return new object[] { "At least one Input or Output item must be defined", (Action<SyncConfigData>)(d => { d.Input = null; d.Output = new SyncItemOutput[0]; }) };
            // Gives the second data source the id of the first, so two sources share id 1.
            yield return new object[] { "Detected duplicated data source id", (Action<SyncConfigData>)(d => d.DataSources[1].Id = 1) };
            yield return new object[] { "Separator for DataSourceFilesCsv is missing", (Action<SyncConfigData>)(d => ((DataSourceFilesCsv)d.DataSources[0]).Separator = "") };
            // No data source has id 9, so the output item points at nothing.
            yield return new object[] { "Detected invalid data source id", (Action<SyncConfigData>)(d => d.Output[0].DataSourceId = 9) };
            yield return new object[] { "Input path not found => /nonexistent/in", (Action<SyncConfigData>)(d => d.DataSources[0].Source = "/nonexistent/in") };
            yield return new object[] { "Output path not found => /nonexistent/out", (Action<SyncConfigData>)(d => d.DataSources[1].Source = "/nonexistent/out") };
            // Only the type changes; the parameter left in place is expected to be refused as a
            // schedule.
            yield return new object[] { "Invalid Trigger paràmeter", (Action<SyncConfigData>)(d => d.Trigger.Type = SyncConfigTriggerType.Schedule) };
            yield return new object[] { "FileDetected trigger cannot be used with Input DataSources of type other than Files", (Action<SyncConfigData>)(d =>
            {
                d.Trigger = new SyncConfigTrigger { Type = SyncConfigTriggerType.FileDetected, Parameter = "*.csv" };
                // Swaps the input's Files source for a database, which the FileDetected trigger
                // cannot watch.
                d.DataSources[0] = Workspace.Database(1, DataSourceDatabaseType.MySql, Db.MySql);
            }) };
        }

        [Theory]
        [MemberData(nameof(ConfigRules))]
        public void ConfigValidationRefusesEachBadConfigWithItsMessage(string message, Action<SyncConfigData> breakRule)
        {
            using (var ws = new Workspace())
            {
                var data = Workspace.Data(null, null,
                    new DataSource[] { Workspace.Csv(1, ws.Folder("in")), Workspace.Csv(2, ws.Folder("out")) },
                    new[] { new SyncItemInput { Name = "In", DataSourceId = 1, DataType = SyncDataTypeInput.WorkOrder } },
                    new[] { new SyncItemOutput { Name = "B", DataSourceId = 2, OrderPos = 2 }, new SyncItemOutput { Name = "A", DataSourceId = 2, OrderPos = 1 } });
                // The valid config loads first. Outputs are expected back ordered by OrderPos, so
                // B (2) and A (1) come out as A, B.
                var config = ws.Config(data);
                Assert.Equal(new[] { "A", "B" }, config.Data.Output.Select(o => o.Name));

                // breakRule changes the same data object in place, so only the one rule it targets
                // is broken.
                breakRule(data);
                // A fresh SyncConfig saves the broken data as it stands. The test expects the rule
                // to fail at Load, which returns false and leaves Data null.
                config = new SyncConfig(Path.Combine(ws.Dir, "bad.xml"), TestLog.Delegate) { Data = data };
                config.Save();
                Assert.False(config.Load());
                Assert.Null(config.Data);
                Assert.Contains(message, TestLog.Messages);
            }
        }

        [Fact]
        public void TokenRenewalSavesTheRotatedTokensAndReportsARefusedToken()
        {
            using (var api = new CloudApi())
            using (var ws = new Workspace())
            {
                var sources = new DataSource[] { Workspace.Csv(1, ws.Folder("out")) };
                var outputs = new[] { new SyncItemOutput { Name = "Users", DataSourceId = 1, DataType = SyncDataTypeOutput.Users } };
                // The first sync spends the seed refresh token; the rotated tokens it gets back
                // must be written into config.xml.
                Workspace.Sync(ws.Config(api, sources, null, outputs));

                // Reload reads the config back from disk, so these checks see what was saved, not
                // what is held in memory.
                var auth = ws.Reload().Auth;
                Assert.StartsWith("refresh-", auth.RefreshToken);
                Assert.NotEqual(CloudApi.SeedRefreshToken, auth.RefreshToken);
                Assert.StartsWith("access-", auth.AccessToken);
                // The expiry comes from expires_in 3600, about one hour after the token call. The
                // 59 to 61 minute window leaves room for the run time.
                Assert.InRange(auth.ExpiresUtc.Value, DateTime.UtcNow.AddMinutes(59), DateTime.UtcNow.AddMinutes(61));
                // The Users output wrote exactly one file, which shows the renewed access token
                // was accepted.
                Assert.Single(Directory.GetFiles(Path.Combine(ws.Dir, "out")));

                // The seed token was rotated away, so the service now refuses it.
                Workspace.Sync(ws.Config(api, sources, null, outputs));
                // The message carries the HTTP status name of the 400 from CloudService.Token,
                // then its error_description and its error code in brackets.
                Assert.Contains(TestLog.Messages, m => m.StartsWith("Could not get a new AccessToken (BadRequest) => ConnectionError => Unknown refresh token or client (invalid_grant)"));
            }
        }

        [Theory]
        [InlineData(DataSourceFilesFormat.Csv, ".csv", "a;b\n1;2;3\n")]
        [InlineData(DataSourceFilesFormat.Json, ".json", "[{\"Code\":")]
        [InlineData(DataSourceFilesFormat.Xml, ".xml", "<Rows><Row>")]
        public void InputFilesSendEveryTypeAndDeleteSentFilesAndRenameUnreadableOnes(DataSourceFilesFormat format, string extension, string unreadable)
        {
            // One row holds the columns of every input type, so a single file feeds all eight
            // batch types. CycleTime uses a decimal comma.
            var row = new Dictionary<string, string>
            {
                ["Code"] = "C1", ["Description"] = "Part", ["PhaseCode"] = "10", ["ReferenceCode"] = "REF-1",
                ["ComponentCode"] = "COMP-1", ["Number"] = "WO-1", ["Name"] = "Ana", ["Email"] = "ana@plant.example",
                ["WorkerCode"] = "W1", ["OTNumber"] = "WO-1", ["StartDate"] = "2026-01-10 08:00:00",
                ["EndDate"] = "2026-01-10 10:00:00", ["MachineCode"] = "M01", ["CycleTime"] = "12,5"
            };
            // The same row is written as a CSV header plus one line, as a one-element JSON array,
            // or as a Rows/Row XML document.
            var content =
                format == DataSourceFilesFormat.Csv ? string.Join(";", row.Keys) + "\n" + string.Join(";", row.Values) + "\n"
                : format == DataSourceFilesFormat.Json ? JsonConvert.SerializeObject(new[] { row })
                : new XElement("Rows", new XElement("Row", row.Select(x => new XElement(x.Key, x.Value)))).ToString();

            using (var api = new CloudApi())
            using (var ws = new Workspace())
            {
                var folder = ws.Folder("in");
                File.WriteAllText(Path.Combine(folder, "rows" + extension), content);
                // Each unreadable sample is cut short: a CSV line with more values than headers, a
                // truncated JSON array, or unclosed XML.
                File.WriteAllText(Path.Combine(folder, "bad" + extension), unreadable);
                var source = format == DataSourceFilesFormat.Csv ? Workspace.Csv(1, folder)
                    : new DataSourceFiles(format) { Id = 1, Name = "Files", Source = folder };

                Workspace.Sync(ws.Config(api, new DataSource[] { source },
                    new[] { new SyncItemInput { Name = "All", DataSourceId = 1, DataType = AllInputTypes } }));

                foreach (var type in BatchTypes)
                {
                    Assert.Single(api.Items(type));
                }
                // "12,5" arrives as 12.5, so the comma is read as the decimal separator.
                Assert.Equal(12.5, (double)api.Items("CycleTimes")[0]["CycleTime"]);
                // The sent file is deleted, and the unreadable one is kept renamed with an .err
                // suffix, so the folder holds that one file only.
                Assert.Equal(new[] { "bad" + extension + ".err" }, Directory.GetFiles(folder).Select(Path.GetFileName));
            }
        }

        [Theory]
        [InlineData(DataSourceDatabaseType.MySql, Db.MySql)]
        [InlineData(DataSourceDatabaseType.PostgreSql, Db.PostgreSql)]
        public void DatabaseInputSendsEveryTypeFromTheRunsWatermarkAndMovesItOn(DataSourceDatabaseType type, string source)
        {
            // Db.Execute takes the database type and runs the statement there. Dropping the table
            // first keeps rows from earlier runs out.
            Db.Execute("DROP TABLE IF EXISTS parts; CREATE TABLE parts (Code VARCHAR(20), Description VARCHAR(50), LastModified TIMESTAMP);" +
                       "INSERT INTO parts VALUES ('10', 'Turning', '2026-01-01 10:00:00'), ('20', 'Milling', '2026-01-02 10:00:00');", type);
            using (var api = new CloudApi())
            using (var ws = new Workspace())
            {
                var item = new SyncItemInput
                {
                    Name = "Parts", DataSourceId = 1, DataType = SyncDataTypeInput.Reference | SyncDataTypeInput.Phase,
                    Expression = "SELECT Code, Description, LastModified FROM parts WHERE LastModified > {lastmodified} ORDER BY LastModified"
                };
                // With no watermark yet, both rows pass the {lastmodified} filter and go out as
                // References and as Phases.
                Workspace.Sync(ws.Config(api, new DataSource[] { Workspace.Database(1, type, source) }, new[] { item }));
                Assert.Equal(new[] { "10", "20" }, api.Items("References").Select(p => (string)p["Code"]));
                Assert.Equal(new[] { "10", "20" }, api.Items("Phases").Select(p => (string)p["Code"]));
                // The saved watermark is the LastModified of the newest row sent: 2026-01-02
                // 10:00.
                Assert.Equal(new DateTime(2026, 1, 2, 10, 0, 0), ws.Reload().Input[0].LastModified);

                // The newest row has no code, so the watermark stays on the last row sent.
                Db.Execute("INSERT INTO parts VALUES ('30', 'Drilling', '2026-01-03 10:00:00'), ('', 'Blank', '2026-01-04 10:00:00')", type);
                // The run starts from the reloaded data, so the query uses the watermark saved on
                // disk.
                Workspace.Sync(new SyncConfig(Path.Combine(ws.Dir, "config.xml"), TestLog.Delegate) { Data = ws.Reload() });
                // Only row 30 is sent. Rows 10 and 20 are not newer than 2026-01-02 10:00, and the
                // blank-code row is not sent.
                Assert.Equal("30", (string)api.Batches("References").Last().Single()["Code"]);
                Assert.Equal("30", (string)api.Batches("Phases").Last().Single()["Code"]);
                Assert.Equal(new DateTime(2026, 1, 3, 10, 0, 0), ws.Reload().Input[0].LastModified);
            }
        }

        [Fact]
        public void DatabaseInputWithoutLastModifiedSendsOnlyRowsWhoseHashChanged()
        {
            Db.Execute("DROP TABLE IF EXISTS refs; CREATE TABLE refs (Code VARCHAR(20), Description VARCHAR(50), Created DATETIME);" +
                       "INSERT INTO refs VALUES ('REF-1', 'Shaft', '2026-01-01 10:00:00'), ('REF-2', 'Gear', '2026-01-02 10:00:00');");
            using (var api = new CloudApi())
            using (var ws = new Workspace())
            {
                // ODBC binds "?" markers by position: one parameter per occurrence.
                var item = new SyncItemInput
                {
                    Name = "References", DataSourceId = 1, DataType = SyncDataTypeInput.Reference,
                    Expression = "SELECT Code, Description FROM refs WHERE Created > {LastModified} OR Created < {lastmodified} ORDER BY Code"
                };
                // The same config object runs all three syncs, so whatever the runner keeps
                // between runs carries over from one to the next.
                var config = ws.Config(api, new DataSource[] { Workspace.Database(1, DataSourceDatabaseType.Odbc, Db.Odbc) }, new[] { item });
                Workspace.Sync(config);
                Workspace.Sync(config);
                // The second run found no changed row and posted nothing, so the service still
                // holds the first batch alone.
                Assert.Single(api.Batches("References"));

                Db.Execute("UPDATE refs SET Description = 'Long shaft' WHERE Code = 'REF-1'");
                Workspace.Sync(config);
                // After the update, only REF-1's hash differs, so the last batch holds REF-1
                // alone, with the new description.
                Assert.Equal("Long shaft", (string)api.Batches("References").Last().Single()["Description"]);
            }
        }

        [Fact]
        public void WorkOrdersThatDisappearFromTheSourceAreSentAgainWithStatusOne()
        {
            using (var api = new CloudApi())
            using (var ws = new Workspace())
            {
                var folder = ws.Folder("in");
                var config = ws.Config(api, new DataSource[] { Workspace.Csv(1, folder) },
                    new[] { new SyncItemInput { Name = "WO", DataSourceId = 1, DataType = SyncDataTypeInput.WorkOrder } });
                // The first file lists WO-1 and WO-2. The second lists only WO-1, so WO-2 has
                // vanished by the second run.
                File.WriteAllText(Path.Combine(folder, "wo1.csv"), "Number;ReferenceCode;PhaseCode\nWO-1;REF-1;10\nWO-2;REF-2;10\n");
                Workspace.Sync(config);
                File.WriteAllText(Path.Combine(folder, "wo2.csv"), "Number;ReferenceCode;PhaseCode\nWO-1;REF-1;10\n");
                Workspace.Sync(config);

                // The last batch holds only WO-2. WO-1 is unchanged and is not sent again.
                var last = api.Batches("WorkOrders").Last().Single();
                Assert.Equal("WO-2", (string)last["Number"]);
                Assert.Equal(1, (int)last["Status"]);
            }
        }

        [Fact]
        public void PicturesOfReferencesAndPhaseReferencesAreSentAsScaledJpeg()
        {
            using (var api = new CloudApi())
            using (var ws = new Workspace())
            {
                var picture = Path.Combine(ws.Folder("pictures"), "part.png");
                // A 2000 by 1000 PNG; the expected JPEG is 1000 by 500, halved here with its 2:1
                // ratio kept.
                using (var bitmap = new Bitmap(2000, 1000))
                {
                    bitmap.Save(picture, ImageFormat.Png);
                }
                var folder = ws.Folder("in");
                // PictureFile holds the full path to the picture, and the same row serves both
                // References and PhaseReferences.
                File.WriteAllText(Path.Combine(folder, "refs.csv"), "Code;PhaseCode;ReferenceCode;PictureFile\nREF-1;10;REF-1;" + picture + "\n");

                Workspace.Sync(ws.Config(api, new DataSource[] { Workspace.Csv(1, folder) },
                    new[] { new SyncItemInput { Name = "Refs", DataSourceId = 1, DataType = SyncDataTypeInput.Reference | SyncDataTypeInput.PhaseReference } }));

                foreach (var item in new[] { api.Items("References").Single(), api.Items("PhaseReferences").Single() })
                {
                    // The file name keeps its stem and takes a .jpg extension, matching the JPEG
                    // format of the sent bytes.
                    Assert.Equal("part.jpg", (string)item["PictureFileName"]);
                    using (var image = Image.FromStream(new MemoryStream(Convert.FromBase64String((string)item["Picture"]))))
                    {
                        Assert.Equal(ImageFormat.Jpeg.Guid, image.RawFormat.Guid);
                        Assert.Equal(new Size(1000, 500), image.Size);
                    }
                }
            }
        }

        /// <summary>
        /// The CSV header order expected for GeneralProduction. Index 25 is IsProduction, which the
        /// test reads from each CSV line.
        /// </summary>
        private static readonly string[] GeneralProductionColumns =
        {
            "MachineCode", "MachineName", "DeviceName", "WorkOrder", "ReferenceCode", "PhaseCode", "PhaseDescription", "WorkerCode",
            "WorkerName", "StartDate", "EndDate", "Duration", "Quantity", "CountOK", "CountNG", "ReportedQuantity", "ReportedCountOK",
            "ReportedCountNG", "PreparationTime", "PreparationPieces", "PlannedPieces", "CycleTime", "IdealCycleTime", "NumberOfStops",
            "Oee", "IsProduction", "WOExternalCode", "MachineExternalCode"
        };

        private static void CreateTable(string table, IEnumerable<string> columns)
        {
            // Every column is TEXT and the table is dropped first, so the row count checked later
            // comes from this run alone.
            Db.Execute($"DROP TABLE IF EXISTS {table}; CREATE TABLE {table} ({string.Join(", ", columns.Select(c => c + " TEXT"))})");
        }

        [Fact]
        public void GeneralProductionIsWrittenToCsvTaggedCsvJsonXmlAndDatabase()
        {
            CreateTable("GeneralProduction", GeneralProductionColumns);
            using (var api = new CloudApi())
            using (var ws = new Workspace())
            {
                var tagged = Workspace.Csv(2, ws.Folder("tagged"));
                // Switches the second CSV source to the Dorvotix tagged layout, which writes one
                // .txt file per run.
                tagged.OutputType = CsvOutputType.Dorvotix;
                var sources = new DataSource[]
                {
                    Workspace.Csv(1, ws.Folder("csv")), tagged,
                    new DataSourceFiles(DataSourceFilesFormat.Json) { Id = 3, Name = "JSON", Source = ws.Folder("json") },
                    new DataSourceFiles(DataSourceFilesFormat.Xml) { Id = 4, Name = "XML", Source = ws.Folder("xml") },
                    Workspace.Database(5, DataSourceDatabaseType.MySql, Db.MySql)
                };
                // One GeneralProduction output per source, so the same runs are written in all
                // five forms.
                var outputs = sources.Select(s => new SyncItemOutput { Name = s.Name, DataSourceId = s.Id, DataType = SyncDataTypeOutput.GeneralProduction }).ToArray();
                Workspace.Sync(ws.Config(api, sources, null, outputs));

                // Preparation and production runs, ordered by EndDate.
                var csv = File.ReadAllLines(Path.Combine(ws.Dir, "csv", "GP20260111120000.csv"));
                // The header may start with a UTF-8 byte order mark, which is trimmed before
                // comparing.
                Assert.Equal(string.Join(";", GeneralProductionColumns), csv[0].TrimStart('\uFEFF'));
                // Three runs in EndDate order, a preparation run (N) first, show that both
                // preparation and production runs were fetched.
                Assert.Equal(new[] { "N", "Y", "Y" }, csv.Skip(1).Select(l => l.Split(';')[25]));

                // The tagged layout skips the preparation run without production.
                Assert.Equal(new[] { "GP20260111120000001.txt", "GP20260111120000002.txt" },
                    Directory.GetFiles(Path.Combine(ws.Dir, "tagged")).Select(Path.GetFileName).OrderBy(f => f));
                var start = new DateTime(2026, 1, 10, 8, 0, 0);
                // Dates use dd/MM/yyyy HH:mm. The 900 on the PAR line matches the StopsTime of
                // that run, the second element of the JSON output.
                Assert.Equal(new[]
                {
                    $"FAB;Lathe 1;WO-100;10;{start:dd/MM/yyyy HH:mm};{start.AddHours(2):dd/MM/yyyy HH:mm};100",
                    "OPE;W1", "DEF;R1;2", "PAR;PNI;900"
                }, File.ReadAllLines(Path.Combine(ws.Dir, "tagged", "GP20260111120000001.txt")).Select(l => l.TrimStart('\uFEFF')));

                var json = JArray.Parse(File.ReadAllText(Path.Combine(ws.Dir, "json", "GP20260111120000.json")));
                Assert.Equal(new[] { 0d, 900d, 0d }, json.Select(r => (double)r["StopsTime"]));
                var xml = XDocument.Load(Path.Combine(ws.Dir, "xml", "GP20260111120000.xml"));
                Assert.Equal("GeneralProduction", xml.Root.Name.LocalName);
                Assert.Equal(3, xml.Root.Elements().Count());
                // Db.Execute returns the scalar result; MySQL gives COUNT(*) as a long, hence 3L.
                Assert.Equal(3L, Db.Execute("SELECT COUNT(*) FROM GeneralProduction WHERE MachineCode IS NOT NULL"));

                // Every output's watermark equals the 20260111120000 stamp in the file names.
                Assert.All(ws.Reload().Output, o => Assert.Equal(new DateTime(2026, 1, 11, 12, 0, 0), o.LastModified));
            }
        }

        [Fact]
        public void UsersAndMachinesAreWrittenToFilesAndDatabase()
        {
            CreateTable("Machines", new[] { "KeyId", "Name", "Created", "Updated", "Model", "MachineUse", "Observations", "OrderNumber",
                "TimeToStop", "TargetNumber", "MeasureUnitId", "TimeToSuggestStop", "Code", "ExternalCode" });
            using (var api = new CloudApi())
            using (var ws = new Workspace())
            {
                var sources = new DataSource[]
                {
                    Workspace.Csv(1, ws.Folder("csv")),
                    new DataSourceFiles(DataSourceFilesFormat.Xml) { Id = 2, Name = "XML", Source = ws.Folder("xml") },
                    new DataSourceFiles(DataSourceFilesFormat.Json) { Id = 3, Name = "JSON", Source = ws.Folder("json") },
                    Workspace.Database(4, DataSourceDatabaseType.MySql, Db.MySql)
                };
                var outputs = new[]
                {
                    new SyncItemOutput { Name = "Admins", DataSourceId = 1, DataType = SyncDataTypeOutput.Users, Expression = "Admin" },
                    new SyncItemOutput { Name = "Users", DataSourceId = 2, DataType = SyncDataTypeOutput.Users },
                    new SyncItemOutput { Name = "Machines", DataSourceId = 3, DataType = SyncDataTypeOutput.Machines },
                    new SyncItemOutput { Name = "Machines", DataSourceId = 4, DataType = SyncDataTypeOutput.Machines }
                };
                Workspace.Sync(ws.Config(api, sources, null, outputs));

                var admins = File.ReadAllLines(Path.Combine(ws.Dir, "csv", "US20260107100000.csv"));
                // Only u2 and u3 hold the Admin claim.
                Assert.Equal(new[] { "u2", "u3" }, admins.Skip(1).Select(l => l.Split(';')[0]));
                // Column 9 follows the User property order (Id, UserName, Name, Email, IsActive,
                // LanguageId, PhoneNumber, WorkerCode, Updated, Claims) and joins the claims with
                // commas.
                Assert.Equal("Admin,Operator", admins[1].Split(';')[9]);
                Assert.Equal(3, XDocument.Load(Path.Combine(ws.Dir, "xml", "US20260107100000.xml")).Root.Elements().Count());
                var machines = JArray.Parse(File.ReadAllText(Path.Combine(ws.Dir, "json", "MA20260103080000.json")));
                Assert.Equal(new[] { "m1", "m2" }, machines.Select(m => (string)m["Id"]));
                // The database output writes the machine Id into KeyId, so m2's row can be found
                // by it.
                Assert.Equal("Line B", Db.Execute("SELECT Observations FROM Machines WHERE KeyId = 'm2'"));

                var saved = ws.Reload().Output;
                // The first output's watermark matches the stamp in the users file name, and the
                // fourth output's watermark matches the machines file name.
                Assert.Equal(new DateTime(2026, 1, 7, 10, 0, 0), saved[0].LastModified);
                Assert.Equal(new DateTime(2026, 1, 3, 8, 0, 0), saved[3].LastModified);
            }
        }

        [Fact]
        public void OnceTriggerRunsOneSyncAndLogsToConsoleAndFile()
        {
            using (var api = new CloudApi())
            using (var ws = new Workspace())
            {
                var configFile = Path.Combine(Paths.Bin, "config.xml");
                var logFile = Path.Combine(Paths.Bin, "econnectsync.log");
                // The log file is deleted first, so its contents can only come from this run.
                File.Delete(logFile);
                // The console reads config.xml from Paths.Bin, so the config is written there and
                // removed in finally.
                ws.Config(Workspace.Data(api, null, new DataSource[] { Workspace.Csv(1, ws.Folder("out")) }, null,
                    new[] { new SyncItemOutput { Name = "Users", DataSourceId = 1, DataType = SyncDataTypeOutput.Users } }), configFile);
                try
                {
                    // With -silent the console prints neither the key prompt nor Done., yet still
                    // logs to the console and to econnectsync.log.
                    var silent = RunConsole("-silent");
                    Assert.Contains("INFO  Synchronization finished.", silent);
                    Assert.DoesNotContain("Press a key", silent);
                    Assert.DoesNotContain("Done.", silent);
                    Assert.Single(Directory.GetFiles(Path.Combine(ws.Dir, "out")));
                    Assert.Contains("Synchronization finished.", File.ReadAllText(logFile));

                    // Without -silent, the output ends with Done.; closed stdin lets any key
                    // prompt return at once.
                    Assert.EndsWith("Done.", RunConsole("").Trim());
                }
                finally
                {
                    File.Delete(configFile);
                }
            }
        }

        private static string RunConsole(string arguments)
        {
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(Paths.Bin, "econnectsyncconsole.exe")}\" {arguments}")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true, WorkingDirectory = Paths.Bin
            };
            using (var process = Process.Start(start))
            {
                // Closing stdin keeps a console that waits for a key from blocking the test.
                process.StandardInput.Close();
                var output = process.StandardOutput.ReadToEnd();
                // A hung process fails the test after 60 seconds instead of blocking it, and any
                // non-zero exit code fails it too.
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        [Fact]
        public void ScheduleTriggerRunsOnItsCronExpressionAndRefusesAnInvalidOne()
        {
            using (var api = new CloudApi())
            using (var ws = new Workspace())
            {
                // In Quartz cron the first field is seconds, so "* * * * * ?" fires every second.
                var data = Workspace.Data(api, new SyncConfigTrigger { Type = SyncConfigTriggerType.Schedule, Parameter = "* * * * * ?" },
                    new DataSource[] { Workspace.Csv(1, ws.Folder("out")) }, null,
                    new[] { new SyncItemOutput { Name = "Users", DataSourceId = 1, DataType = SyncDataTypeOutput.Users } });
                var helper = new SyncHelper(ws.Config(data), TestLog.Delegate);
                var trigger = SyncTriggerHelper.Create(SyncConfigTriggerType.Schedule, helper);
                Assert.True(trigger.Start());
                try
                {
                    Paths.WaitFor(() => Directory.GetFiles(Path.Combine(ws.Dir, "out")).Length > 0);
                }
                finally
                {
                    // Stop shuts the scheduler down and waits for a running job, so no sync
                    // outlives the workspace.
                    trigger.Stop();
                }

                // Changes the parameter in memory only. SyncTriggerSchedule.Start checks it with
                // CronExpression.IsValidExpression and returns false before building any
                // scheduler.
                helper.Config.Data.Trigger.Parameter = "every minute";
                Assert.False(new SyncTriggerSchedule(helper).Start());
                Assert.Contains("Invalid cron expression => every minute", TestLog.Messages);
            }
        }

        [Fact]
        public void FileDetectedTriggerRunsWhenAFileArrives()
        {
            using (var api = new CloudApi())
            using (var ws = new Workspace())
            {
                var folder = ws.Folder("in");
                var data = Workspace.Data(api, new SyncConfigTrigger { Type = SyncConfigTriggerType.FileDetected, Parameter = "*.csv" },
                    new DataSource[] { Workspace.Csv(1, folder) },
                    new[] { new SyncItemInput { Name = "WO", DataSourceId = 1, DataType = SyncDataTypeInput.WorkOrder } });
                var trigger = SyncTriggerHelper.Create(SyncConfigTriggerType.FileDetected, new SyncHelper(ws.Config(data), TestLog.Delegate));
                Assert.True(trigger.Start());
                try
                {
                    // The file is written outside the watched folder and moved in, so the folder
                    // only ever shows the finished wo.csv. SyncTriggerFileDetected reacts to
                    // Created and Renamed events alike.
                    var written = Path.Combine(ws.Dir, "wo.tmp");
                    File.WriteAllText(written, "Number;ReferenceCode\nWO-7;REF-7\n");
                    File.Move(written, Path.Combine(folder, "wo.csv"));
                    // The service receiving the one work order shows that the watcher fired and
                    // ran a full sync.
                    Paths.WaitFor(() => api.Items("WorkOrders").Count == 1);
                }
                finally
                {
                    trigger.Stop();
                }
            }
        }

        [Fact]
        public void WebsocketLogsDeviceChangesAndRunsTheScriptOnProductionStatus()
        {
            using (var api = new CloudApi())
            using (var ws = new Workspace())
            {
                var script = Path.Combine(ws.Dir, "script.cs");
                var result = Path.Combine(ws.Dir, "script.out");
                // The Evaluator compiles this file and creates its first class. Execute gets
                // data-source ids mapped to their Source folders plus the event data, and writes
                // "machineId isStart folder" to script.out.
                File.WriteAllText(script, @"using System.Collections.Generic;
public class ProductionScript
{
    public int Execute(Dictionary<int, string> dataSources, Raldanor.EConnect.PRODStatusData data)
    {
        System.IO.File.WriteAllText(@""" + result + @""", data.MachineId + "" "" + data.IsStart + "" "" + dataSources[1]);
        return 0;
    }
}");
                var configFile = Path.Combine(Paths.Bin, "config.xml");
                // This cron fires only at the start of 2099, so no scheduled sync runs during the
                // test and only websocket traffic acts.
                var data = Workspace.Data(api, new SyncConfigTrigger { Type = SyncConfigTriggerType.Schedule, Parameter = "0 0 0 1 1 ? 2099" },
                    new DataSource[] { Workspace.Csv(1, ws.Folder("out")) }, null,
                    new[] { new SyncItemOutput { Name = "Users", DataSourceId = 1, DataType = SyncDataTypeOutput.Users } });
                data.WebSocket = new WebSocketConfigData
                {
                    UserName = "ws-user", Password = "ws-pass", ProductionStatusChangedScriptPath = script,
                    ApiUrl = api.Url, Url = api.Url.Replace("http", "ws") + "ws"
                };
                ws.Config(data, configFile);
                var manager = new SyncManager();
                try
                {
                    // A start after Stop works the same, with each handler attached once.
                    for (var start = 0; start < 2; start++)
                    {
                        // Clearing the log and deleting the result lets each round's waits see
                        // only that round's effects.
                        TestLog.Clear();
                        File.Delete(result);
                        Assert.True(manager.Start());
                        Paths.WaitFor(() => TestLog.Messages.Contains("e-connect websocket connected"));
                        // Relay counts only authenticated clients subscribed to the DEVCHANGE bit,
                        // so posting is retried until the client has logged in and sent
                        // NOTIFYCHANGES.
                        Paths.WaitFor(() => api.PostEvent("{\"Type\":\"DEVCHANGE\",\"code\":\"d1\",\"name\":\"Dev 1\",\"active\":1,\"statusPiece\":2}") >= 1);
                        Paths.WaitFor(() => TestLog.Messages.Contains("e-connect websocket device d1 - Dev 1 - PROD"));

                        // Type is given as the number 10, which Relay maps through EventTypes to
                        // PRODSTATUS. A non-zero count means the client subscribed to that bit as
                        // well.
                        Assert.NotEqual(0, api.PostEvent("{\"Type\":10,\"machineId\":\"m1\",\"deviceId\":\"d1\",\"isStart\":1,\"isProduction\":1}"));
                        Paths.WaitFor(() => File.Exists(result), 60);
                        // The file may exist before its text is complete, so the wait is for the
                        // exact content: "m1 1 " followed by the folder of data source 1.
                        Paths.WaitFor(() => File.ReadAllText(result) == "m1 1 " + Path.Combine(ws.Dir, "out"));
                        // Exactly one device line per round shows the handler was not attached
                        // twice after the restart.
                        Assert.Single(TestLog.Messages, "e-connect websocket device d1 - Dev 1 - PROD");
                        manager.Stop();
                    }
                }
                finally
                {
                    // This Stop also runs after the loop has already stopped the manager, so a
                    // second Stop in a row must not throw.
                    manager.Stop();
                    File.Delete(configFile);
                }
            }
        }
    }
}
