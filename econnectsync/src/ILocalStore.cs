/*
 * Contract for local storage of typed hashes per id and of open work orders, with lookup by a list
 * of ids.
 */
using log4net;

namespace econnect.sync
{
    public interface ILocalStore
    {
        string GetHashForId(int id);
        void StoreHashForId(int id, string hash, string type);

        Rows GetMissingWorkOrders(System.Collections.Generic.IList<int> workOrdersIds);

        void SaveOpenWorkOrder(int id, Row row);
        void DeleteOpenWorkOrder(int id);
    }
}
