/*
 * Contract for processing a batch of input rows for a sync item, returning a bool and updating
 * newestLastModified by ref.
 */
using System;
using econnect;

namespace econnect.sync
{
    public interface ISyncInputObj
    {
        bool ProcessInputRows(ISyncProcessor processor, SyncItemInput item, Rows rows, bool updateItemLastExecuted, int elementsForBatch, Rows processedRows, ref DateTime? newestLastModified);
    }
}
