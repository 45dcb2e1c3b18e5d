/*
 * Runs one sync pass for an input item. Rows are filtered to those that are valid and changed
 * since the item's LastModified, turned into request items by the subclass, and posted in batches
 * through SendRequestToServer. ProcessInputBatch sends one batch and, on success, advances the
 * times, records the sent rows and empties the shared request. ProcessExtraInputBatch then lets a
 * subclass send more, and any failed send or exception ends the pass with false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace econnect.sync
{
    /// <summary>
    /// T must be an IList so request items can be added and cleared, and it needs a parameterless
    /// constructor for CreateRequest.
    /// </summary>
    public abstract class SyncInputObjBase<T> : ISyncInputObj where T : System.Collections.IList
    {
        protected SyncHelper _helper;

        public SyncInputObjBase(SyncHelper helper)
        {
            _helper = helper;
        }
        protected abstract RowExtraBase CreateSyncProcessorObject(Row row);
        protected abstract Task<Response<BaseResponse>> SendRequestToServer(T request);
        protected abstract object CreateRequestItem(RowExtraBase o);

        public bool ProcessInputRows(ISyncProcessor processor, SyncItemInput item, Rows rows, bool updateItemLastExecuted, int elementsForBatch, Rows processedRows, ref DateTime? newestLastModified)
        {
            // One wrapper is reused for every row by reassigning Row, so the lastObject handed to
            // ProcessInputBatch reflects the row just queued.
            var o = CreateSyncProcessorObject(null);
            try
            {

                var updated = 0;
                // This pass only counts rows for the log. A successful batch may move
                // item.LastModified when updateItemLastExecuted is set, so the rows actually sent
                // can differ from this count.
                for (int i = 0; i < rows.Count; i++)
                {
                    o.Row = rows[i];
                    if (o.CheckIsValid() && processor.HasChanged(o, item.LastModified))
                    {
                        updated++;
                    }
                }
                _helper.Delegate.OnInfo("Update rows => " + updated);
                var request = CreateRequest();
                Rows currentProcessing = new Rows();
                var cantidad = 0;
                var huge = 0;
                for (int i = 0; i < rows.Count; i++)
                {
                    o.Row = rows[i];
                    if (o.CheckIsValid())
                    {
                        if (!processor.HasChanged(o, item.LastModified))
                            continue;

                        request.Add(CreateRequestItem(o));
                        currentProcessing.Add(o.Row);
                        if (o.HasHugeData) huge++;
                        // A batch goes out at elementsForBatch rows or at the fifth HasHugeData
                        // row, whichever comes first. With 100 per batch and huge rows at
                        // positions 3, 8, 12, 20 and 25, it goes out after 25 rows. A value of 0
                        // or less sends each row alone.
                        if (++cantidad >= elementsForBatch || huge >= 5)
                        {
                            if (!ProcessInputBatch(item, request, updateItemLastExecuted, o, processedRows, currentProcessing, ref cantidad, ref newestLastModified))
                            {
                                return false;
                            }
                            huge = 0;
                        }
                    }
                    else
                    {
                        // Invalid rows are logged and skipped and never stop the pass.
                        _helper.Delegate.OnError("Invalid row data detected => " + Newtonsoft.Json.JsonConvert.SerializeObject(o.Row));
                    }
                }
                // Sends the remainder smaller than a full batch; skipped when nothing is queued. Its
                // time comes from the last queued row, not from the last row scanned.
                if (cantidad > 0 && !ProcessInputBatch(item, request, updateItemLastExecuted, CreateSyncProcessorObject(currentProcessing.Last()), processedRows, currentProcessing, ref cantidad, ref newestLastModified))
                {
                    return false;
                }
                // Reached only after every queued row was sent, so the request is empty here.
                if (!ProcessExtraInputBatch(processor, item, request, rows, processedRows, ref cantidad))
                {
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Logs the row the wrapper held when the exception occurred, or nothing if no row
                // was assigned yet.
                var json = o.Row == null ? String.Empty : Newtonsoft.Json.JsonConvert.SerializeObject(o.Row);
                _helper.Delegate?.OnError("Unexpected error when processing row " + json);
                _helper.Delegate?.OnException(ex, null);
                return false;
            }
        }

        protected bool ProcessInputBatch(SyncItemInput item, T request, bool updateItemLastExecuted, RowExtraBase lastObject, Rows processedRows, Rows processingRows, ref int batchCount, ref DateTime? newestLastModified)
        {
            // Blocks on the server call. A faulted task throws here and lands in the handler of
            // ProcessInputRows.
            var resp = SendRequestToServer(request).Result;
            if (resp.Success)
            {
                // Overwritten on every success and becomes null when lastObject is null.
                // item.LastModified moves only when updating is allowed and a value exists.
                newestLastModified = lastObject?.LastModified;
                if (updateItemLastExecuted && newestLastModified.HasValue)
                    item.LastModified = newestLastModified.Value;
                request.Clear();
                batchCount = 0;
                // Rows already in processedRows, judged by its Contains, are not added again.
                var newRows = processingRows.Where(x => !processedRows.Contains(x)).ToList();
                processedRows.AddRange(newRows);
                processingRows.Clear();
                return true;
            }
            else
            {
                // On failure the request and the pending rows keep their contents and the caller
                // stops.
                _helper.Delegate?.OnError($"Error when sending data to server => ({resp.StatusCode}) {resp.ErrorDescription}" + Newtonsoft.Json.JsonConvert.SerializeObject(request));
                return false;
            }
        }

        protected virtual bool ProcessExtraInputBatch(ISyncProcessor processor, SyncItemInput item, T request, Rows rows, Rows processedRows, ref int batchCount)
        {
            return true;
        }
        protected virtual T CreateRequest()
        {
            return (T)Activator.CreateInstance(typeof(T));
        }
    }
}
