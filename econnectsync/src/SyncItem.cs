/*
 * Settings for one configured sync step: a name, a data source id, an order position, a
 * last-modified mark and an expression. Output items add a data type and a script path, and input
 * items add a data type.
 */
using System;

namespace econnect.sync
{
    public class SyncItem
    {
        /// <summary>
        /// Where an item that never ran starts from.
        /// </summary>
        public static readonly DateTime DefaultLastModified = new DateTime(2000, 1, 1);

        public string Name { get; set; }

        public int DataSourceId { get; set; }

        public short OrderPos { get; set; }
        
        /// <summary>
        /// Null means the item has never run.
        /// </summary>
        public DateTime? LastModified { get; set; }

        public string Expression { get; set; }
    }

    public class SyncItemOutput : SyncItem
    {
        public SyncDataTypeOutput DataType { get; set; }

        public string ScriptPath { get; set; }
    }

    public class SyncItemInput : SyncItem
    {
        public SyncDataTypeInput DataType { get; set; }
    }
}
