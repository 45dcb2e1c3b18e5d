/*
 * A list of Row; XmlRoot names the root element "Rows" when XmlSerializer writes it, and the copy
 * constructors copy references.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace econnect.sync
{
    [XmlRoot(ElementName = "Rows")]
    public class Rows : List<Row>
    {
        public Rows() :
            base()
        {
        }

        public Rows(Rows other) :
            base(other)
        {
        }

        public Rows(List<Row> other) :
            base(other)
        {
        }
    }
}
