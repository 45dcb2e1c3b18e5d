/*
 * Ordered list of ResultSet items in an ArrayList with the ICollection<ResultSet> members over it.
 * LoadFromXml creates one ResultSet per ResultSet child through the overridable CreateResultSet
 * factory. GetXml concatenates their XML in insertion order.
 */
using System;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.Serialization;
using System.Collections;
using System.Collections.Generic;

namespace Raldanor.Common.Net
{
    public class ResultSetCollection: ConnectionMessage, ICollection<ResultSet>
    {
        private ArrayList _resultSets = new ArrayList();

        public ResultSet this[int index]
        {
            get
            {
                return (ResultSet)_resultSets[index];
            }
        }

        public int Count
        {
            get
            {
                return _resultSets.Count;
            }
        }

        public void Add(ResultSet resultSet)
        {
            _resultSets.Add(resultSet);
        }

        /// <summary>
        /// Override to make LoadFromXml build a derived ResultSet for every loaded element.
        /// </summary>
        protected virtual ResultSet CreateResultSet()
        {
            return new ResultSet();
        }

        #region ICollection<ResultSet> Members

        void ICollection<ResultSet>.Add(ResultSet item)
        {
            _resultSets.Add(item);
        }

        public Boolean Contains(ResultSet item)
        {
            return _resultSets.Contains(item);
        }

        public void CopyTo(ResultSet[] array, int arrayIndex)
        {
            _resultSets.CopyTo(array, arrayIndex);
        }

        public Boolean IsReadOnly
        {
            get 
            {
                return _resultSets.IsReadOnly;
            }
        }

        public Boolean Remove(ResultSet item)
        {
            if (Contains(item))
            {
                // ArrayList.Remove removes only the first element equal to the item.
                _resultSets.Remove(item);
                return true;
            }

            return false;
        }

        public void Clear()
        {
            _resultSets.Clear();
        }

        /// <summary>
        /// Casts each stored object to ResultSet as it is yielded, for typed enumeration.
        /// </summary>
        IEnumerator<ResultSet> IEnumerable<ResultSet>.GetEnumerator()
        {
            foreach (ResultSet r in _resultSets)
            {
                yield return r;
            }
        }

        public IEnumerator GetEnumerator()
        {
            return _resultSets.GetEnumerator();
        }

        #endregion

        public override void LoadFromXml(XmlNode xmlParentNode)
        {
            // Unlike DataCollection.LoadFromXml, this receives the parent and walks its children;
            // existing items are not cleared here, which Result does before calling it.
            for (XmlNode n = xmlParentNode.FirstChild; n != null; n = n.NextSibling)
            {
                if (n.Name.ToUpper() == "ResultSet".ToUpper())
                {
                    ResultSet r= CreateResultSet();

                    // An invalid ResultSet element throws from here, and the sets already added
                    // stay in the collection.
                    r.LoadFromXml(n);

                    this.Add(r);
                }
            }
        }

        public override string GetXml()
        {
            string retXml = string.Empty;

            foreach (ResultSet r in _resultSets)
            {
                retXml += r.GetXml();
            }

            return retXml;
        }
    }
}
