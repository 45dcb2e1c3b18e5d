/*
 * Lists the three file formats a file source can use: CSV, JSON and XML.
 */
namespace econnect.sync
{
    public enum DataSourceFilesFormat
    {
        Csv,
        Json,
        Xml
    }
}
