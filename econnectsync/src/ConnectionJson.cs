/*
 * Reads a whole JSON file into Rows with Json.NET, and writes each remote data collection as
 * indented UTF-8 JSON. All three output overloads share SaveOutputToFileInt, which applies
 * JsonPropertiesResolver as the contract resolver.
 */
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace econnect.sync
{
    public class ConnectionJson : ConnectionFiles
    {
        public ConnectionJson(DataSourceFiles dataSource, ISyncDelegate del)
            : base(dataSource, del)
        {
        }

        protected override string GetDefaultSearchPattern()
        {
            return "*.json";
        }

        protected override Rows ProcessInputFile(FileStream fileStream)
        {
            using (var sr = new StreamReader(fileStream))
            {
                // The whole file is read into memory first. A file holding only JSON null yields
                // null rather than an empty Rows.
                return JsonConvert.DeserializeObject<Rows>(sr.ReadToEnd());
            }
        }

        protected override string GetOutfileFileExtension()
        {
            return ".json";
        }

        #region SaveOutputToFile

        private void SaveOutputToFileInt(FileStream fileStream, object remoteData)
        {
            // Encoding.UTF8 makes the StreamWriter write a byte order mark. Disposing the writer
            // also closes the FileStream.
            using (var sw = new StreamWriter(fileStream, Encoding.UTF8))
            {
                var output = JsonConvert.SerializeObject(remoteData,
                    Formatting.Indented, new JsonSerializerSettings { ContractResolver = new JsonPropertiesResolver() });

                sw.Write(output);
            }
        }

        protected override void SaveOutputToFile(FileStream fileStream, RemoteDataGeneralProduction remoteData)
        {
            SaveOutputToFileInt(fileStream,remoteData);
        }

        protected override void SaveOutputToFile(FileStream fileStream, RemoteDataUsers remoteData)
        {
            SaveOutputToFileInt(fileStream, remoteData);
        }

        protected override void SaveOutputToFile(FileStream fileStream, RemoteDataMachines remoteData)
        {
            SaveOutputToFileInt(fileStream, remoteData);
        }

        #endregion
    }
}
