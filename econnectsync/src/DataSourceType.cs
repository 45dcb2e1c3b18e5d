/*
 * Tells a data source read from a database apart from one read from files.
 */
namespace econnect.sync
{
    public enum DataSourceType
    {
        Database,
        Files
    }
}
