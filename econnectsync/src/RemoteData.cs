/*
 * Lists and dictionaries that carry remote data, with HasData true once they hold any element.
 * Machines, users and general production each get their own list type, with an XML root name and
 * an XmlInclude for the element type. The copy constructors use the base List or Dictionary
 * constructors, which copy element references and not the elements.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace econnect.sync
{
    public class RemoteDataList<T> : List<T>, IRemoteData
    {
        public RemoteDataList() :
            base()
        {
        }

        public RemoteDataList(RemoteDataList<T> other) :
            base(other)
        {
        }

        public RemoteDataList(List<T> other) :
            base(other)
        {
        }

        /// <summary>
        /// The same test appears on the dictionary: Count above zero.
        /// </summary>
        public bool HasData { get { return Count > 0; } }
    }

    public class RemoteDataDictionary<K, T> : Dictionary<K, T>, IRemoteData
    {
        public RemoteDataDictionary() :
            base()
        {
        }

        public RemoteDataDictionary(RemoteDataDictionary<K, T> other) :
            base(other)
        {
        }

        public RemoteDataDictionary(Dictionary<K, T> other) :
            base(other)
        {
        }

        public bool HasData { get { return Count > 0; } }
    }

    /// <summary>
    /// XmlRoot names the root element "Machines" when XmlSerializer writes this list.
    /// </summary>
    [XmlInclude(typeof(Machine))]
    [XmlRoot("Machines")]
    public class RemoteDataMachines : RemoteDataList<Machine>
    {
        public RemoteDataMachines()
            : base() { }

        public RemoteDataMachines(RemoteDataMachines other)
            : base(other) { }

        public RemoteDataMachines(List<Machine> other)
            : base(other) { }
    }

    /// <summary>
    /// With XmlSerializer the root element is "Users".
    /// </summary>
    [XmlInclude(typeof(User))]
    [XmlRoot("Users")]
    public class RemoteDataUsers : RemoteDataList<User>
    {
        public RemoteDataUsers() :
            base()
        {
        }

        public RemoteDataUsers(RemoteDataUsers other) :
            base(other)
        {
        }

        public RemoteDataUsers(List<User> other) :
            base(other)
        {
        }
    }

    /// <summary>
    /// The elements' EndDate is what ConnectionFiles uses to name general production files and to
    /// set the last date.
    /// </summary>
    [XmlInclude(typeof(MachineGeneralProduction))]
    [XmlRoot("GeneralProduction")]
    public class RemoteDataGeneralProduction : RemoteDataList<MachineGeneralProduction>
    {
        public RemoteDataGeneralProduction() :
            base()
        {
        }

        public RemoteDataGeneralProduction(RemoteDataGeneralProduction other) :
            base(other)
        {
        }

        public RemoteDataGeneralProduction(List<MachineGeneralProduction> other) :
            base(other)
        {
        }
    }
}
