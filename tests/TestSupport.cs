/*
 * Helpers let integration tests run the sync program against a local HTTP API process and the
 * MySQL and PostgreSQL test databases. A test can start a CloudApi, create a Workspace, build
 * SyncConfigData with Data, pass it through Config, run Sync, and then check CloudApi.Batches or
 * Items, Db.Execute results and TestLog.Messages. Config sets ApiConstants.BaseUrl and
 * OAuthConstants.BaseUrl, which are static. The captured log and the local.db beside the binaries
 * are also shared by the whole process. A new Workspace deletes local.db and clears the log, so
 * each test starts with neither.
 */
using log4net.Appender;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The program keeps its service addresses and local.db in process-wide places.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace econnect.sync.tests
{
    /// <summary>
    /// The CloudApi stand-in (stubs/CloudApi) on a free loopback port, seeded with its
    /// sample-data.json, for one test.
    /// </summary>
    public sealed class CloudApi : IDisposable
    {
        /// <summary>
        /// Data writes these two values into the auth section of every config it builds.
        /// </summary>
        public const string ClientId = "sync-client";
        public const string SeedRefreshToken = "refresh-seed";

        /// <summary>
        /// One client is shared by all instances, and each request blocks on .Result, so an HTTP
        /// error comes out wrapped in an AggregateException.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();
        private readonly Process _process;

        public string Url { get; }

        public CloudApi()
        {
            var folder = Path.Combine(Paths.Root, "stubs", "CloudApi");
            // The search looks through every folder under bin and takes whichever CloudApi.dll it
            // finds first; First throws if none has been built.
            var dll = Directory.GetFiles(Path.Combine(folder, "bin"), "CloudApi.dll", SearchOption.AllDirectories).First();
            var port = Paths.FreePort();
            Url = $"http://127.0.0.1:{port}/";
            // The arguments are the dll, the port and the seed file, each path quoted so that
            // spaces survive.
            _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {port} \"{Path.Combine(folder, "sample-data.json")}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Output is redirected and drained asynchronously with an empty handler, so a full
            // pipe buffer cannot stall the child process.
            _process.OutputDataReceived += (s, e) => { };
            _process.BeginOutputReadLine();
            // A successful TCP connect is taken to mean the API is listening; the check runs every
            // 200 ms for up to 30 seconds before the test fails.
            Paths.WaitFor(() =>
            {
                try { using (new TcpClient("127.0.0.1", port)) return true; }
                catch (SocketException) { return false; }
            });
        }

        /// <summary>
        /// The arrays posted to Batch/{type}/, one per request.
        /// </summary>
        public JArray Batches(string type)
        {
            return JArray.Parse(Http.GetStringAsync(Url + "_test/batches/" + type).Result);
        }

        public List<JToken> Items(string type)
        {
            // The posted arrays are flattened in order, so batches of 2 and 3 items give a list of
            // 5.
            return Batches(type).SelectMany(b => b).ToList();
        }

        /// <summary>
        /// Relays a websocket message to the subscribed clients; returns how many got it.
        /// </summary>
        public int PostEvent(string json)
        {
            var answer = Http.PostAsync(Url + "_test/events", new StringContent(json, Encoding.UTF8, "application/json")).Result;
            return (int)JObject.Parse(answer.Content.ReadAsStringAsync().Result)["relayed"];
        }

        public void Dispose()
        {
            // Waiting for the exit frees the process and its port before the next test starts.
            _process.Kill();
            _process.WaitForExit();
        }
    }

    public static class Paths
    {
        /// <summary>
        /// Where the program looks for config.xml and local.db in a test run.
        /// </summary>
        public static string Bin => Raldanor.Common.Common.GetAssemblyPath(null);

        /// <summary>
        /// This walks up from Bin to the first folder that holds econnectsync.slnx, so the binaries
        /// must sit somewhere below the solution folder.
        /// </summary>
        public static string Root
        {
            get
            {
                var dir = new DirectoryInfo(Bin);
                while (!File.Exists(Path.Combine(dir.FullName, "econnectsync.slnx"))) dir = dir.Parent;
                return dir.FullName;
            }
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick a free loopback port; the listener is stopped so the caller
            // can bind that number.
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The condition is checked before any sleep, so a condition that is already true returns
        /// at once. Otherwise a 30-second limit allows about 150 polls, 200 ms apart, before the
        /// Assert fails the test.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "Timed out waiting");
                Thread.Sleep(200);
            }
        }
    }

    /// <summary>
    /// The program's log4net messages, kept in memory.
    /// </summary>
    public static class TestLog
    {
        private static readonly MemoryAppender Appender = new MemoryAppender();

        /// <summary>
        /// This runs once, on first use of TestLog, and adds the memory appender to the log4net
        /// repository of the assembly that holds SyncManager.
        /// </summary>
        static TestLog()
        {
            log4net.Config.BasicConfigurator.Configure(log4net.LogManager.GetRepository(typeof(SyncManager).Assembly), Appender);
        }

        /// <summary>
        /// A new delegate is made on each access, and every one of them logs into the captured
        /// repository.
        /// </summary>
        public static ISyncDelegate Delegate => new SyncDelegateLog4net();

        /// <summary>
        /// The list is a snapshot of the rendered messages at the moment of the call.
        /// </summary>
        public static List<string> Messages => Appender.GetEvents().Select(e => e.RenderedMessage).ToList();

        public static void Clear() => Appender.Clear();
    }

    /// <summary>
    /// The test databases of tests/run.sh.
    /// </summary>
    public static class Db
    {
        public const string MySql = "Server=127.0.0.1;Port=3306;Database=econnectsync_test;Uid=econnect;Pwd=econnect;SslMode=None";
        public const string Odbc = "Driver={MariaDB Unicode};Server=127.0.0.1;Port=3306;Database=econnectsync_test;User=econnect;Password=econnect;";

        public const string PostgreSql = "Host=127.0.0.1;Port=5432;Database=econnectsync_test;Username=econnect;Password=econnect";

        /// <summary>
        /// This returns the first column of the first row: null when there are no rows, DBNull for
        /// a SQL NULL. PostgreSql uses Npgsql, and any other type uses the MySQL database.
        /// </summary>
        public static object Execute(string sql, DataSourceDatabaseType type = DataSourceDatabaseType.MySql)
        {
            using (var connection = type == DataSourceDatabaseType.PostgreSql ? (DbConnection)new NpgsqlConnection(PostgreSql) : new MySqlConnection(MySql))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                connection.Open();
                return command.ExecuteScalar();
            }
        }
    }

    /// <summary>
    /// A temporary folder with a config.xml of the program, pointed at a CloudApi. Starts with a
    /// new local.db and an empty log.
    /// </summary>
    public sealed class Workspace : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so each instance gets its own temp
        /// folder.
        /// </summary>
        public string Dir { get; } = Path.Combine(Path.GetTempPath(), "econnectsync-" + Guid.NewGuid().ToString("N"));

        public Workspace()
        {
            Directory.CreateDirectory(Dir);
            // File.Delete does not throw when the file is missing, so this also works on the first
            // run.
            File.Delete(Path.Combine(Paths.Bin, "local.db"));
            TestLog.Clear();
        }

        public string Folder(string name)
        {
            return Directory.CreateDirectory(Path.Combine(Dir, name)).FullName;
        }

        /// <summary>
        /// A null api leaves ApiUrl null and makes AuthUrl just "connect/". A null trigger becomes
        /// a single run.
        /// </summary>
        public static SyncConfigData Data(CloudApi api, SyncConfigTrigger trigger, DataSource[] dataSources,
            SyncItemInput[] input = null, SyncItemOutput[] output = null)
        {
            return new SyncConfigData
            {
                Auth = new SyncConfigDataAuth
                {
                    ClientId = CloudApi.ClientId, RefreshToken = CloudApi.SeedRefreshToken,
                    ApiUrl = api?.Url, AuthUrl = api?.Url + "connect/"
                },
                Trigger = trigger ?? new SyncConfigTrigger { Type = SyncConfigTriggerType.Once },
                DataSources = dataSources, Input = input, Output = output
            };
        }

        /// <summary>
        /// Saves and loads the config as the program does, and points the program at the API as
        /// SyncManager.Start does.
        /// </summary>
        public SyncConfig Config(SyncConfigData data, string path = null)
        {
            // Saving and then loading checks that the config survives the XML round-trip. If
            // loading fails, the captured log becomes the assertion message.
            var config = new SyncConfig(path ?? Path.Combine(Dir, "config.xml"), TestLog.Delegate) { Data = data };
            config.Save();
            Assert.True(config.Load(), string.Join(Environment.NewLine, TestLog.Messages));
            ApiConstants.BaseUrl = data.Auth.ApiUrl;
            OAuthConstants.BaseUrl = data.Auth.AuthUrl;
            return config;
        }

        public SyncConfig Config(CloudApi api, DataSource[] dataSources, SyncItemInput[] input = null, SyncItemOutput[] output = null)
        {
            return Config(Data(api, null, dataSources, input, output));
        }

        public static void Sync(SyncConfig config)
        {
            // The sync runs synchronously on the calling thread.
            new Sync(new SyncHelper(config, TestLog.Delegate)).Execute();
        }

        public SyncConfigData Reload()
        {
            // This always reads the default config.xml in Dir, not a custom path passed to Config.
            var config = new SyncConfig(Path.Combine(Dir, "config.xml"), TestLog.Delegate);
            Assert.True(config.Load());
            return config.Data;
        }

        public static DataSourceFilesCsv Csv(int id, string folder)
        {
            return new DataSourceFilesCsv { Id = id, Name = "CSV " + id, Source = folder, Separator = ";" };
        }

        public static DataSourceDatabase Database(int id, DataSourceDatabaseType type, string source)
        {
            return new DataSourceDatabase { Id = id, Name = "DB " + id, DatabaseType = type, Source = source };
        }

        public void Dispose()
        {
            // An IOException, such as a file still held open, leaves the folder behind. Other
            // exceptions still propagate.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
