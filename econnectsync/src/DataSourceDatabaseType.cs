/*
 * Enumerates the eight database kinds a data source can use.
 */
namespace econnect.sync
{
    public enum DataSourceDatabaseType
    {
        Odbc,
        OleDb,
        SqlServer,
        Oracle,
        MySql,
        PostgreSql,
        Firebird,
        SqlServerEldaza
    }
}
