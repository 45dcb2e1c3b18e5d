/*
 * Builds the sync processor for one data source. Database and Files sources open a connection on
 * their source string and pair it with a new SQLite local store. Any other type, a null connection
 * or a failed open yields null.
 */
namespace econnect.sync {
using System;

public class SyncProcessorHelper 
{
    public static ISyncProcessor Create(DataSource dataSource, ISyncDelegate del)
    {
        switch (dataSource.Type)
        {
            case DataSourceType.Database:
            case DataSourceType.Files:
                IConnection conn = dataSource.CreateConnection(del);
                if ((conn != null) && conn.Open(dataSource.Source))
                {
                    return new SyncProcessorConnection(conn, new LocalStoreSqlLite(), del, dataSource);
                }
                break;
        }
        return null;
    }
}

}//end namespace econnect.sync
