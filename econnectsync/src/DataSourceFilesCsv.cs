/*
 * A CSV file source that fixes Format to Csv and adds a separator and an output type.
 */
namespace econnect.sync
{
    public class DataSourceFilesCsv : DataSourceFiles
    {
        public string Separator { get; set; }

        public CsvOutputType OutputType { get; set; }

        public DataSourceFilesCsv() : base(DataSourceFilesFormat.Csv)
        {
        }
    }
}
