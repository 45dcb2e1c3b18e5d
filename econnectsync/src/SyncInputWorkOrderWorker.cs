/*
 * Supplies the three hooks SyncInputObjBase calls for work order worker rows. Each Row is wrapped
 * as a RowExtraWorkOrderWorker, each wrapper becomes a WorkOrderWorkerRequest, and the collected
 * WorkOrderWorkersRequest goes to the helper's API client.
 */
using System.Threading.Tasks;

namespace econnect.sync
{
    /// <summary>
    /// Sends the work records of workers on work orders through SaveWorkOrderWorkers.
    /// </summary>
    public class SyncInputWorkOrderWorker : SyncInputObjBase<WorkOrderWorkersRequest>
    {
        public SyncInputWorkOrderWorker(SyncHelper helper)
            : base(helper)
        {
        }

        protected override RowExtraBase CreateSyncProcessorObject(Row row)
        {
            return new RowExtraWorkOrderWorker(row);
        }

        protected override object CreateRequestItem(RowExtraBase o)
        {
            return new WorkOrderWorkerRequest((RowExtraWorkOrderWorker)o);
        }

        protected override Task<Response<BaseResponse>> SendRequestToServer(WorkOrderWorkersRequest request)
        {
            return _helper.ApiClient.SaveWorkOrderWorkers(request);
        }
    }
}
