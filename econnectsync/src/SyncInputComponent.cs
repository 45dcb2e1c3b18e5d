/*
 * Plugs component rows into the shared batching of SyncInputObjBase. Each row is wrapped as a
 * RowExtraComponent and turned into a ComponentRequest inside a ComponentsRequest list, and each
 * batch goes to the API client's SaveComponents.
 */
using System.Threading.Tasks;

namespace econnect.sync
{
    public class SyncInputComponent : SyncInputObjBase<ComponentsRequest>
    {
        public SyncInputComponent(SyncHelper helper)
            : base(helper)
        {
        }

        protected override RowExtraBase CreateSyncProcessorObject(Row row)
        {
            return new RowExtraComponent(row);
        }

        protected override object CreateRequestItem(RowExtraBase o)
        {
            return new ComponentRequest((RowExtraComponent)o);
        }

        protected override Task<Response<BaseResponse>> SendRequestToServer(ComponentsRequest request)
        {
            return _helper.ApiClient.SaveComponents(request);
        }
    }
}
