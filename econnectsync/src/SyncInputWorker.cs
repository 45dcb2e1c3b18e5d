/*
 * Plugs worker rows into the shared batching of SyncInputObjBase. Each row is wrapped as a
 * RowExtraWorker and turned into a WorkerRequest inside a WorkersRequest list, and each batch goes
 * to the API client's SaveWorkers.
 */
using System.Threading.Tasks;

namespace econnect.sync
{
    public class SyncInputWorker : SyncInputObjBase<WorkersRequest>
    {
        public SyncInputWorker(SyncHelper helper)
            : base(helper)
        {
        }

        protected override RowExtraBase CreateSyncProcessorObject(Row row)
        {
            return new RowExtraWorker(row);
        }

        protected override object CreateRequestItem(RowExtraBase o)
        {
            return new WorkerRequest((RowExtraWorker)o);
        }

        protected override Task<Response<BaseResponse>> SendRequestToServer(WorkersRequest request)
        {
            return _helper.ApiClient.SaveWorkers(request);
        }
    }
}
