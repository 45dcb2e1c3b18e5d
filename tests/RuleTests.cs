/*
 * Tests for the sync library's rules: row value getters, change detection, CSV input parsing,
 * tagged CSV output, batched uploads to the cloud API, query string building, mapping of API
 * refusals to messages, the websocket client, and a full sync run with failing sources. Most tests
 * build a disposable Workspace holding folders and configs, and the tests that reach the cloud use
 * a CloudApi instance whose recorded batches, items and events the assertions read back. TestLog
 * gathers logged messages so the tests can match them. Several tests assign a static BaseUrl, so
 * each one points it at its own server before making calls.
 */
using Raldanor.EConnect;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Xunit;

namespace econnect.sync.tests
{
    /// <summary>
    /// The rules, branches and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void RowGettersTellAbsentNullAndEmptyApartAndParseTheirFormats()
        {
            // The values cover a comma decimal, differently cased keys, an empty string, a real
            // null, two date layouts and a boxed long, so that each getter meets the case it must
            // handle.
            var row = new Row
            {
                ["Qty"] = "1,5", ["flag"] = "2", ["ON"] = "true", ["Empty"] = "", ["Null"] = null,
                ["When"] = "2026-01-10 08:00:00", ["Day"] = "10/01/2026", ["Count"] = 7L
            };

            // "1,5" reads as 1.5, so the float and double getters accept a comma as the decimal
            // separator.
            Assert.Equal(1.5f, row.GetValueForKeyAsFloat("Qty"));
            Assert.Equal(1.5, row.GetValueForKeyAsDouble("Qty"));
            // Key lookup ignores case, because "on" finds "ON". The value "2" under "flag" still
            // reads as false, so only a true-like text counts as true.
            Assert.False(row.GetValueForKeyAsBool("Flag"));
            Assert.True(row.GetValueForKeyAsBool("on"));
            // An empty or null value gives null rather than the default of 5. Only a key that is
            // absent falls back to the default.
            Assert.Null(row.GetValueForKeyAsInt("Empty", 5));
            Assert.Null(row.GetValueForKeyAsInt("Null", 5));
            Assert.Equal(5, row.GetValueForKeyAsInt("Missing", 5));
            // For strings, an absent key gives an empty string, while a stored null stays null.
            Assert.Equal(string.Empty, row.GetValueForKeyAsString("Missing"));
            Assert.Null(row.GetValueForKeyAsString("Null"));
            // The stored value is the long 7, so the int getter converts numeric objects as well
            // as text.
            Assert.Equal(7, row.GetValueForKeyAsInt("Count"));
            Assert.Equal(new DateTime(2026, 1, 10, 8, 0, 0), row.GetValueForKeyAsDateTime("When"));
            // "10/01/2026" is not in the accepted layout, so the getter falls back to the given
            // default instead of throwing.
            Assert.Equal(DateTime.MinValue, row.GetValueForKeyAsDateTime("Day", DateTime.MinValue));
            // Unlike the float getter, the short getter throws FormatException on "1,5".
            Assert.Throws<FormatException>(() => row.GetValueForKeyAsShort("Qty"));
        }

        [Fact]
        public void HasChangedComparesTheTimestampOrElseTheStoredHash()
        {
            using (var ws = new Workspace())
            {
                var source = Workspace.Csv(1, ws.Folder("in"));
                // The processor wraps the CSV connection together with a SQLite local store, and
                // that store holds what SetInputProcessed records.
                var processor = new SyncProcessorConnection(source.CreateConnection(TestLog.Delegate), new LocalStoreSqlLite(), TestLog.Delegate, source);

                // When a row carries LastModified, HasChanged compares it with the given time.
                // Null or an earlier time counts as changed, and an equal time does not.
                var dated = new RowExtraPhase(new Row { ["Code"] = "10", ["LastModified"] = "2026-01-02 00:00:00" });
                Assert.True(processor.HasChanged(dated, null));
                Assert.True(processor.HasChanged(dated, new DateTime(2026, 1, 1)));
                Assert.False(processor.HasChanged(dated, new DateTime(2026, 1, 2)));

                // This row has no LastModified, so any decision rests on what SetInputProcessed
                // stored for it.
                var item = new SyncItemInput { DataType = SyncDataTypeInput.Phase };
                var row = new Row { ["Code"] = "10", ["Description"] = "Turning" };
                var phase = new RowExtraPhase(row);
                var groups = new RowsGroupped { new RowGroup { Rows = new Rows { row }, Extra = Path.Combine(ws.Dir, "sent.csv") } };
                // After a call with a date, the row still counts as changed. Only the call with
                // null below makes the identical row read as unchanged.
                processor.SetInputProcessed(item, groups, new DateTime(2026, 1, 1));
                Assert.True(processor.HasChanged(phase, null));
                processor.SetInputProcessed(item, groups, null);
                Assert.False(processor.HasChanged(phase, null));
                // Editing one column makes the stored record stop matching, so the row counts as
                // changed again.
                row["Description"] = "Milling";
                Assert.True(processor.HasChanged(phase, null));
            }
        }

        [Fact]
        public void CsvInputSplitsOnEverySeparatorAndRenamesAFileWithoutHeader()
        {
            using (var ws = new Workspace())
            {
                var source = Workspace.Csv(1, ws.Folder("in"));
                // Each character of ";," acts as a separator, so the header
                // "Code,Description;Extra" yields three columns.
                source.Separator = ";,";
                File.WriteAllText(Path.Combine(source.Source, "a.csv"), "Code,Description;Extra\n10,Turning;x\n");
                File.WriteAllText(Path.Combine(source.Source, "empty.csv"), "");
                var connection = source.CreateConnection(TestLog.Delegate);
                Assert.True(connection.Open(source.Source));

                // Only one group comes back, so the empty file adds no rows.
                var row = connection.ExecuteInput(null).Single().Rows.Single();
                Assert.Equal(new[] { "10", "Turning", "x" }, new[] { row["Code"], row["Description"], row["Extra"] });
                // A file with no header line is renamed by appending ".err" to its name.
                Assert.True(File.Exists(Path.Combine(source.Source, "empty.csv.err")));
            }
        }

        [Fact]
        public void TaggedCsvWritesTheNgTotalWithoutRejectionsAndLeavesOutEmptyRunsAndShortStops()
        {
            using (var ws = new Workspace())
            {
                var source = Workspace.Csv(1, ws.Dir);
                // Dorvotix output writes each production record as tagged lines in a .txt file
                // named after the record.
                source.OutputType = CsvOutputType.Dorvotix;
                var connection = source.CreateConnection(TestLog.Delegate);
                Assert.True(connection.Open(ws.Dir));
                var end = new DateTime(2026, 1, 10, 10, 0, 0);
                // The first record has 1.25 NG pieces and 0.004 of stop time. The second record is
                // not production and has no quantities.
                var data = new RemoteDataGeneralProduction
                {
                    new MachineGeneralProduction { MachineName = "M", WorkOrder = "WO", PhaseCode = "10", StartDate = end.AddHours(-1), EndDate = end,
                                                   IsProduction = true, ReportedQuantity = 5, ReportedCountNG = 1.25, StopsTime = 0.004 },
                    new MachineGeneralProduction { StartDate = end, EndDate = end.AddHours(1) }
                };

                DateTime? last = null;
                // last is passed by ref and receives an end date from the records that were
                // written.
                Assert.True(connection.ExecuteOutput(SyncDataTypeOutput.GeneralProduction, data, ref last));
                Assert.Equal(end, last);
                // Only this file is expected. The second, non-production record produces no file,
                // and the assertion after it confirms there is a single .txt.
                var file = Path.Combine(ws.Dir, "GP20260110110000001.txt");
                // The lines are FAB with the dates and a quantity of 5, then a bare "OPE;" with
                // the tiny stop left out, then DEF with the NG total. Any byte-order mark is
                // trimmed before comparing.
                Assert.Equal(new[]
                {
                    $"FAB;M;WO;10;{end.AddHours(-1):dd/MM/yyyy HH:mm};{end:dd/MM/yyyy HH:mm};5", "OPE;", "DEF;PNOK;" + 1.25.ToString("0.######")
                }, File.ReadAllLines(file).Select(l => l.TrimStart('\uFEFF')));
                Assert.Single(Directory.GetFiles(ws.Dir, "*.txt"));

                // A record whose file can't be written stops the batch before the next one.
                Directory.CreateDirectory(Path.Combine(ws.Dir, "GP20260110120000001.txt"));
                // The directory created above occupies the file path this third record needs.
                data.Add(new MachineGeneralProduction { StartDate = end.AddHours(1), EndDate = end.AddHours(2), IsProduction = true });
                last = null;
                // The call still returns true, but last stays null once the blocked record halts
                // the batch.
                Assert.True(connection.ExecuteOutput(SyncDataTypeOutput.GeneralProduction, data, ref last));
                Assert.Null(last);
            }
        }

        [Fact]
        public void RowsGoInBatchesOfTheGivenSizeOrOfFiveHugeRowsAndARefusedBatchStopsTheRest()
        {
            using (var api = new CloudApi())
            using (var ws = new Workspace())
            {
                // A single Reference input item is read from CSV source 1.
                var config = ws.Config(api, new DataSource[] { Workspace.Csv(1, ws.Folder("in")) },
                    new[] { new SyncItemInput { Name = "Refs", DataSourceId = 1, DataType = SyncDataTypeInput.Reference } });
                var helper = new SyncHelper(config, TestLog.Delegate);
                // The token comes from exchanging the CloudApi seed refresh token, so the uploads
                // below are authorised until the token is replaced further down.
                helper.ApiClient.AccessToken = helper.ApiClient.RefreshToken(CloudApi.ClientId, CloudApi.SeedRefreshToken).Result.Data.AccessToken;
                var processor = helper.FindOrCreateProcessor(config.Data.DataSources[0]);
                var input = processor.GetSyncInputObject(SyncDataTypeInput.Reference, helper);
                var item = config.Data.Input[0];
                DateTime? newest = null;

                // The seven valid rows are followed by one row with an empty Code. That row is
                // logged as invalid and is not sent.
                var rows = new Rows(Enumerable.Range(1, 7).Select(i => new Row { ["Code"] = "R" + i }).ToList()) { new Row { ["Code"] = "" } };
                var sent = new Rows();
                // With a batch size of 3, the seven valid rows go as batches of 3, 3 and 1, which
                // gives the first three counts asserted below.
                Assert.True(input.ProcessInputRows(processor, item, rows, false, 3, sent, ref newest));
                Assert.Equal(7, sent.Count);
                Assert.Contains("Invalid row data detected => {\"Code\":\"\"}", TestLog.Messages);

                // Every row here has a Picture column. The asserted counts 5 and 1 show these rows
                // go five to a batch even though the batch size is 100.
                var huge = new Rows(Enumerable.Range(1, 6).Select(i => new Row { ["Code"] = "P" + i, ["Picture"] = "AAAA" }).ToList());
                Assert.True(input.ProcessInputRows(processor, item, huge, false, 100, sent, ref newest));
                Assert.Equal(new[] { 3, 3, 1, 5, 1 }, api.Batches("References").Select(b => b.Count()));

                // An invalid token makes the server answer Unauthorized, and that refused batch
                // makes ProcessInputRows return false.
                helper.ApiClient.AccessToken = "expired";
                Assert.False(input.ProcessInputRows(processor, item, new Rows { new Row { ["Code"] = "X" } }, false, 100, sent, ref newest));
                Assert.Contains(TestLog.Messages, m => m.StartsWith("Error when sending data to server => (Unauthorized)"));
                // 7 + 6 = 13. The refused row is not added to sent.
                Assert.Equal(13, sent.Count);
            }
        }

        [Fact]
        public void RequestBuilderTrimsAndEscapesTheQueryStringAndKeepsEmptyValues()
        {
            var builder = new RequestBuilder();
            // Keys and values are trimmed, then escaped, so spaces become %20 and & becomes %26.
            builder.Add(" Claim Id ", " a&b c ");
            builder.Add("Empty", null);
            // A null value still emits its key with an empty value, and each pair ends with '&'.
            Assert.Equal("?Claim%20Id=a%26b%20c&Empty=&", builder.ToQueryString());
            // An empty builder still returns the leading "?".
            Assert.Equal("?", new RequestBuilder().ToQueryString());
        }

        [Theory]
        [InlineData(400, "E12 - Bad data", "", "End4Server_E12")]
        [InlineData(400, "Bad Request", "{\"error\":\"invalid_claim\",\"error_description\":\"No such claim\"}", "ConnectionError => No such claim (invalid_claim)")]
        [InlineData(403, "110", "", "ErrorLicenseUsersLimit")]
        [InlineData(404, "Not Found", "", "ConnectionError => Not Found (NotFound)")]
        [InlineData(200, "OK", "", "ConnectionError")]
        public void ApiClientTurnsEachKindOfRefusalIntoItsMessage(int status, string reason, string body, string message)
        {
            // The listener serves a single request with the given status, reason and body, then
            // closes the response.
            var port = Paths.FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            try
            {
                listener.GetContextAsync().ContinueWith(t =>
                {
                    var response = t.Result.Response;
                    var bytes = Encoding.UTF8.GetBytes(body);
                    response.StatusCode = status;
                    response.StatusDescription = reason;
                    response.ContentLength64 = bytes.Length;
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                    response.Close();
                });
                // The client resolves its URL from this static value, so the value is set before
                // the client is created.
                ApiConstants.BaseUrl = $"http://127.0.0.1:{port}/";

                // Every case, including 200 with an empty body, must come back as Success false
                // carrying the expected ErrorDescription.
                var answer = new econnect.sync.ApiClient(TestLog.Delegate).GetUsers().Result;
                Assert.False(answer.Success);
                Assert.Equal(message, answer.ErrorDescription);
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public void WebsocketClientRefusesABadUserReportsInactiveDevicesOfflineAndDisconnects()
        {
            using (var api = new CloudApi())
            {
                Raldanor.EConnect.ApiConstants.BaseUrl = api.Url;
                var refused = new ConcurrentQueue<ConnectionInfo>();
                // A wrong password must surface as ConnectionInfo.InvalidUser through
                // OnConnectionChanged.
                var bad = new END4WebSocketClient { UserName = "ws-user", Password = "wrong" };
                bad.OnConnectionChanged += (s, e) => refused.Enqueue(e.Info);
                bad.SetBaseWebSocketUrl(api.Url.Replace("http", "ws"));
                bad.Connect();
                Paths.WaitFor(() => refused.Contains(ConnectionInfo.InvalidUser));
                bad.Disconnect();

                var client = new END4WebSocketClient { UserName = "ws-user", Password = "ws-pass" };
                var statuses = new ConcurrentQueue<DeviceStatusType>();
                var infos = new ConcurrentQueue<ConnectionInfo>();
                client.ChangedMachineStatus += (s, e) => statuses.Enqueue(e.DeviceStatus);
                client.OnConnectionChanged += (s, e) =>
                {
                    infos.Enqueue(e.Info);
                    // Notifications are switched on only once the connection reports Connected.
                    if (e.Info == ConnectionInfo.Connected) client.ActiveAllNotifyChangesAsync();
                };
                client.Connect();
                // The first event is posted again until PostEvent returns at least one, so the
                // client is subscribed before the second event is sent.
                Paths.WaitFor(() => api.PostEvent("{\"Type\":\"STAT\",\"code\":\"d1\",\"active\":0,\"statusPiece\":2}") >= 1);
                // The same payload, with Type given as the number 3 instead of "STAT", is expected
                // to produce PROD rather than OFFLINE.
                api.PostEvent("{\"Type\":3,\"code\":\"d1\",\"active\":0,\"statusPiece\":2}");
                Paths.WaitFor(() => statuses.Count == 2);
                Assert.Equal(new[] { DeviceStatusType.OFFLINE, DeviceStatusType.PROD }, statuses.ToArray());

                client.Disconnect();
                // Disconnect is confirmed by the Disconnected notice, not by the call returning.
                Paths.WaitFor(() => infos.Contains(ConnectionInfo.Disconnected));
            }
        }

        [Fact]
        public void AnUnreachableSourceIsReportedAndSkippedAndAFailedOutputKeepsItsLastModified()
        {
            // Dropping Users makes the Users output fail when it saves.
            Db.Execute("DROP TABLE IF EXISTS Users");
            using (var api = new CloudApi())
            using (var ws = new Workspace())
            {
                var folder = ws.Folder("in");
                File.WriteAllText(Path.Combine(folder, "wo.csv"), "Number;ReferenceCode\nWO-1;REF-1\n");
                // Source 1 has a wrong password, so it cannot connect. Sources 2 and 3 are
                // reachable.
                var sources = new DataSource[]
                {
                    Workspace.Database(1, DataSourceDatabaseType.MySql, Db.MySql.Replace("Pwd=econnect", "Pwd=wrong")),
                    Workspace.Csv(2, folder),
                    Workspace.Database(3, DataSourceDatabaseType.MySql, Db.MySql)
                };
                Workspace.Sync(ws.Config(api, sources,
                    new[]
                    {
                        new SyncItemInput { Name = "Broken", DataSourceId = 1, DataType = SyncDataTypeInput.Phase, Expression = "SELECT 1" },
                        new SyncItemInput { Name = "WO", DataSourceId = 2, DataType = SyncDataTypeInput.WorkOrder, OrderPos = 1 }
                    },
                    new[] { new SyncItemOutput { Name = "Users", DataSourceId = 3, DataType = SyncDataTypeOutput.Users } }));

                // The unreachable source is logged, and its input item is skipped instead of
                // stopping the run.
                Assert.Contains("Could not connect to data source 1", TestLog.Messages);
                Assert.Contains("Input item 'Broken' skipped: data source 1 is not available", TestLog.Messages);
                // The CSV work order from source 2 still reaches the cloud.
                Assert.Single(api.Items("WorkOrders"));
                Assert.Contains(TestLog.Messages, m => m.StartsWith("Error saving to table Users => "));
                // Because saving failed, the reloaded config keeps a null LastModified for the
                // output, so the next run does not skip anything.
                Assert.Null(ws.Reload().Output[0].LastModified);
            }
        }
    }
}
