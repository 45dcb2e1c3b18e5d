/*
 * Plugs cycle-time rows into the shared batching of SyncInputObjBase. Each row is wrapped as a
 * RowExtraCycleTime and turned into a CycleTimeRequest inside a CycleTimesRequest list, and each
 * batch goes to the API client's SaveCycleTimes.
 */
using System.Threading.Tasks;

namespace econnect.sync
{
    public class SyncInputCycleTime : SyncInputObjBase<CycleTimesRequest>
    {
        public SyncInputCycleTime(SyncHelper helper)
            : base(helper)
        {
        }

        protected override RowExtraBase CreateSyncProcessorObject(Row row)
        {
            return new RowExtraCycleTime(row);
        }

        protected override object CreateRequestItem(RowExtraBase o)
        {
            return new CycleTimeRequest((RowExtraCycleTime)o);
        }

        protected override Task<Response<BaseResponse>> SendRequestToServer(CycleTimesRequest request)
        {
            return _helper.ApiClient.SaveCycleTimes(request);
        }
    }
}
