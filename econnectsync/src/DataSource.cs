/*
 * Abstract base for sync data sources: it holds an id, name, type and source string, and
 * subclasses must open a connection and report validity; the XmlInclude attributes let
 * XmlSerializer handle the three listed subclasses through this base type.
 */
using System;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace econnect.sync
{
    [Serializable]
    [XmlInclude(typeof(DataSourceDatabase))]
    [XmlInclude(typeof(DataSourceFiles))]
    [XmlInclude(typeof(DataSourceFilesCsv))]
    public abstract class DataSource
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public DataSourceType Type { get; set; }

        public string Source { get; set; }

        public DataSource()
        {
        }

        /// <summary>
        /// Only this constructor sets Type; the parameterless one leaves it at the enum default
        /// until deserialization assigns it.
        /// </summary>
        public DataSource(DataSourceType type)
        {
            Type = type;
        }

        // NOTE: Do NOT persist the Db connection in XmlDocument
        public abstract IConnection CreateConnection(ISyncDelegate del);

        public abstract Boolean IsValid();
    }
}
