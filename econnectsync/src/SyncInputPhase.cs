/*
 * Plugs phase rows into the shared batching of SyncInputObjBase. Each row is wrapped as a
 * RowExtraPhase and turned into a PhaseRequest inside a PhasesRequest list, and each batch goes to
 * the API client's SavePhases.
 */
using System.Threading.Tasks;

namespace econnect.sync
{
    public class SyncInputPhase : SyncInputObjBase<PhasesRequest>
    {
        public SyncInputPhase(SyncHelper helper)
            : base(helper)
        {
        }

        protected override RowExtraBase CreateSyncProcessorObject(Row row)
        {
            return new RowExtraPhase(row);
        }

        protected override object CreateRequestItem(RowExtraBase o)
        {
            return new PhaseRequest((RowExtraPhase)o);
        }

        protected override Task<Response<BaseResponse>> SendRequestToServer(PhasesRequest request)
        {
            return _helper.ApiClient.SavePhases(request);
        }
    }
}
