/*
 * Plugs phase-reference rows into the shared batching of SyncInputObjBase. Each row is wrapped as
 * a RowExtraPhaseReference and becomes a PhaseReferenceRequest, which also receives the helper's
 * Delegate. Each batch goes to the API client's SavePhaseReferences.
 */
using System;
using System.Threading.Tasks;

namespace econnect.sync
{
    public class SyncInputPhaseReference : SyncInputObjBase<PhaseReferencesRequest>
    {
        public SyncInputPhaseReference(SyncHelper helper)
            : base(helper)
        {
        }
        protected override RowExtraBase CreateSyncProcessorObject(Row row)
        {
            return new RowExtraPhaseReference(row);
        }

        protected override object CreateRequestItem(RowExtraBase o)
        {
            return new PhaseReferenceRequest((RowExtraPhaseReference)o, _helper.Delegate);
        }

        protected override Task<Response<BaseResponse>> SendRequestToServer(PhaseReferencesRequest request)
        {
            return _helper.ApiClient.SavePhaseReferences(request);
        }
    }
}
