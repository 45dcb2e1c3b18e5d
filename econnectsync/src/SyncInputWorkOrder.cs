/*
 * Sends work-order rows through the shared batching, then reconciles the input with the
 * processor's local store of open work orders. Work orders that GetMissingWorkOrders reports for
 * the input's ids are resent with Status 1 and deleted from the store. Each changed input row is
 * then saved as open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace econnect.sync
{
    public class SyncInputWorkOrder : SyncInputObjBase<WorkOrdersRequest>
    {
        public SyncInputWorkOrder(SyncHelper helper)
            : base(helper)
        {
        }

        protected override RowExtraBase CreateSyncProcessorObject(Row row)
        {
            return new RowExtraWorkOrder(row);
        }

        protected override object CreateRequestItem(RowExtraBase o)
        {
            return new WorkOrderRequest((RowExtraWorkOrder)o);
        }

        protected override Task<Response<BaseResponse>> SendRequestToServer(WorkOrdersRequest request)
        {
            return _helper.ApiClient.SaveWorkOrders(request);
        }

        protected override bool ProcessExtraInputBatch(ISyncProcessor processor, SyncItemInput item, WorkOrdersRequest request, Rows rows, Rows processedRows, ref int batchCount)
        {
            Rows missing = null;
            IList<int> workOrderIds = null;
            // Only the first row's Status picks the mode. Without a Status, the whole input's
            // UniqueIds are checked; otherwise reconciliation is skipped.
            if (rows.Count > 0)
            {
                var first = new RowExtraWorkOrder(rows[0]);
                if (!first.Status.HasValue)
                {
                    workOrderIds = rows.Select(x => new RowExtraWorkOrder(x).UniqueId).ToList();
                }
                else
                {
                    //es un repeticion de actualizaciones de estado
                    return true;
                }
            }
            else
            {
                // An empty input still queries the store, passing an empty id list.
                workOrderIds = new List<int>();
            }
            missing = processor.LocalStore.GetMissingWorkOrders(workOrderIds);
            if (missing != null && missing.Count > 0)
            {
                // Missing rows are appended to the request, which the base pass leaves empty, each
                // with Status forced to 1.
                var missingRequests = missing.Select(x => new WorkOrderRequest(new RowExtraWorkOrder(x) { Status = 1 })).ToList();
                request.AddRange(missingRequests);
                // Sent without moving item.LastModified or the caller's newest time, because
                // updating is off, lastObject is null and the returned time goes to a local that
                // is discarded.
                DateTime? ignoredLastModified = null;
                Rows missingRows = new Rows(missing);
                if (!ProcessInputBatch(item, request, false, null, processedRows, missingRows, ref batchCount, ref ignoredLastModified))
                {
                    return false;
                }
            }
            // This cleanup is reached only if no send failed, and it deletes the missing entries
            // before saving the current ones.
            RowExtraWorkOrder workOrder = new RowExtraWorkOrder(null);
            foreach (var x in missing)
            {
                workOrder.Row = x;
                processor.LocalStore.DeleteOpenWorkOrder(workOrder.UniqueId);
                _helper.Delegate.OnDebug("DeleteOpenWorkOrder => "+workOrder.UniqueId);
            }
            // HasChanged compares against item.LastModified, which the base batches may already
            // have advanced.
            foreach (var x in rows)
            {
                workOrder.Row = x;
                if(processor.HasChanged(workOrder, item.LastModified))
                {
                    processor.LocalStore.SaveOpenWorkOrder(workOrder.UniqueId,x);
                    _helper.Delegate.OnDebug("SaveOpenWorkOrder => " + workOrder.UniqueId + " | "+Newtonsoft.Json.JsonConvert.SerializeObject(x));
                }
            }
            return true;
        }
    }
}
