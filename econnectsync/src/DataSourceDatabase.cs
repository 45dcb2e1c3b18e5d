/*
 * A database data source that picks its connection class from DatabaseType; it counts as valid
 * once Source is not blank.
 */
namespace econnect.sync
{
    public class DataSourceDatabase : DataSource
    {
        public DataSourceDatabaseType DatabaseType { get; set; }
        
        public DataSourceDatabase() : 
            base(DataSourceType.Database)
        {
        }

        /// <summary>
        /// Each database type maps to one connection class, built with this source and the
        /// delegate. An unlisted value returns null, so callers must check the result before using
        /// it.
        /// </summary>
        public override IConnection CreateConnection(ISyncDelegate del)
        {
            switch (DatabaseType)
            {
                case DataSourceDatabaseType.Odbc: return new ConnectionOdbc(this, del);
                case DataSourceDatabaseType.OleDb: return new ConnectionOleDb(this, del);
                case DataSourceDatabaseType.SqlServer: return new ConnectionSqlServer(this, del);
                case DataSourceDatabaseType.SqlServerEldaza: return new ConnectionSqlServerEldaza(this, del);
                case DataSourceDatabaseType.Oracle: return new ConnectionOracle(this, del);
                case DataSourceDatabaseType.MySql: return new ConnectionMySql(this, del);
                case DataSourceDatabaseType.PostgreSql: return new ConnectionPostgreSql(this, del);
                case DataSourceDatabaseType.Firebird: return new ConnectionFirebird(this, del);
                default: return null;
            }
        }

        /// <summary>
        /// Only Source is checked here.
        /// </summary>
        public override bool IsValid()
        {
            return !string.IsNullOrWhiteSpace(Source);
        }
    }
}
