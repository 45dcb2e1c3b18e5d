/*
 * A file-based data source whose Format picks the CSV, JSON or XML connection; it is valid once
 * Source is not blank.
 */
namespace econnect.sync
{
    public class DataSourceFiles : DataSource
    {
        public DataSourceFilesFormat Format { get; set; }
        
        public DataSourceFiles() : 
            base(DataSourceType.Files)
        {
        }
        
        /// <summary>
        /// Lets subclasses such as DataSourceFilesCsv fix the format when they are built.
        /// </summary>
        public DataSourceFiles(DataSourceFilesFormat format) :
            base(DataSourceType.Files)
        {
            Format = format;
        }

        /// <summary>
        /// Any format outside the three listed returns null instead of a connection.
        /// </summary>
        public override IConnection CreateConnection(ISyncDelegate del)
        {
            switch (Format)
            {
                case DataSourceFilesFormat.Csv: return new ConnectionCsv(this, del);
                case DataSourceFilesFormat.Json: return new ConnectionJson(this, del);
                case DataSourceFilesFormat.Xml: return new ConnectionXml(this, del);
                default: return null;
            }
        }

        public override bool IsValid()
        {
            return !string.IsNullOrWhiteSpace(Source);
        }
    }
}
