/*
 * Plugs reference rows into the shared batching of SyncInputObjBase. Each row is wrapped as a
 * RowExtraReference and becomes a ReferenceRequest, which also receives the helper's Delegate.
 * Each batch of ReferencesRequest goes to the API client's SaveReferences.
 */
using System;
using System.Threading.Tasks;

namespace econnect.sync
{
    public class SyncInputReference : SyncInputObjBase<ReferencesRequest>
    {
        public SyncInputReference(SyncHelper helper)
            : base(helper)
        {
        }

        protected override RowExtraBase CreateSyncProcessorObject(Row row)
        {
            return new RowExtraReference(row);
        }

        protected override object CreateRequestItem(RowExtraBase o)
        {
            return new ReferenceRequest((RowExtraReference)o,_helper.Delegate);
        }

        protected override Task<Response<BaseResponse>> SendRequestToServer(ReferencesRequest request)
        {
            return _helper.ApiClient.SaveReferences(request);
        }
    }
}
