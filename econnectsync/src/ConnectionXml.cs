/*
 * Reads XML files shaped as a Rows root holding Row elements, where each child element of a Row
 * becomes a field. Output uses XmlSerializer written directly to the FileStream, with the item
 * type of each collection passed as an extra type.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace econnect.sync
{
    public class ConnectionXml : ConnectionFiles
    {
        public ConnectionXml(DataSourceFiles dataSource, ISyncDelegate del)
            : base(dataSource, del)
        {
        }

        protected override string GetDefaultSearchPattern()
        {
            return "*.xml";
        }

        protected override Rows ProcessInputFile(FileStream fileStream)
        {
            var rows = new Rows();
            var xdoc = XDocument.Load(fileStream);
            // The root element must be named Rows. Any other root gives an empty Rows with no
            // error.
            var xelements = xdoc.Element("Rows")?.Elements("Row");
            foreach (var xrow in xelements ?? Enumerable.Empty<XElement>())
            {
                var row = new Row();
                foreach (var xitem in xrow.Elements())
                {
                    // The field name is the element's local name, so namespaces are dropped. The
                    // value is the element's combined text, so nested child elements are flattened
                    // into one string.
                    row.Add(xitem.Name.LocalName, xitem.Value);
                }
                rows.Add(row);
            }

            return rows;
        }

        protected override string GetOutfileFileExtension()
        {
            return ".xml";
        }

        protected override void SaveOutputToFile(FileStream fileStream, RemoteDataGeneralProduction remoteData)
        {
            // Nothing is written through this StreamWriter; disposing it closes the FileStream
            // after serialization.
            using (new StreamWriter(fileStream)) // handle to avoid false error in close method
            {
                // Names the element type of the collection, so the serializer knows which type to
                // expect inside it.
                var extraTypes = new[] { typeof(MachineGeneralProduction) };
                var xs = new XmlSerializer(typeof(RemoteDataGeneralProduction), extraTypes);
                xs.Serialize(fileStream, remoteData);
            }
        }

        protected override void SaveOutputToFile(FileStream fileStream, RemoteDataUsers remoteData)
        {
            using (new StreamWriter(fileStream)) // handle to avoid false error in close method
            {
                var extraTypes = new[] { typeof(User) };
                var xs = new XmlSerializer(typeof(RemoteDataUsers), extraTypes);
                xs.Serialize(fileStream, remoteData);
            }
        }

        protected override void SaveOutputToFile(FileStream fileStream, RemoteDataMachines remoteData)
        {
            using (new StreamWriter(fileStream)) // handle to avoid false error in close method
            {
                var extraTypes = new[] { typeof(Machine) };
                var xs = new XmlSerializer(typeof(RemoteDataMachines), extraTypes);
                xs.Serialize(fileStream, remoteData);
            }
        }
    }
}
