using System;

namespace econnect.sync
{
    /// <summary>
    /// Sends the input items' local data to the API, item by item in their order.
    /// </summary>
    public class SyncInput
    {
        /// <summary>
        /// Rows sent in one API request.
        /// </summary>
        private const int ElementsForBatch = 100;

        /// <summary>
        /// The order in which the types of one item are sent, so that references and phases exist
        /// before what refers to them.
        /// </summary>
        private static readonly SyncDataTypeInput[] TypesOrder =
        {
            SyncDataTypeInput.Reference, SyncDataTypeInput.Phase, SyncDataTypeInput.PhaseReference,
            SyncDataTypeInput.Component, SyncDataTypeInput.WorkOrder, SyncDataTypeInput.Worker,
            SyncDataTypeInput.WorkOrderWorker, SyncDataTypeInput.CycleTime
        };

        /// <summary>
        /// Only the groups that every type of the item sent are marked as processed, so a file is
        /// deleted only once it was sent. The config is saved at the end with the items'
        /// LastModified.
        /// </summary>
        public void Execute(SyncHelper helper)
        {
            foreach (var item in helper.Config.Data.Input)
            {
                var processor = helper.FindProcessor(item.DataSourceId);
                if (processor == null)
                {
                    helper.Delegate?.OnError($"Input item '{item.Name}' skipped: data source {item.DataSourceId} is not available");
                    continue;
                }

                var groups = processor.ExecuteInput(item.Expression, item.LastModified);
                // Only a database item moves its LastModified on; files are deleted instead.
                var updateItemLastExecuted = processor.DataSource.Type == DataSourceType.Database;
                var sentGroups = new RowsGroupped();
                DateTime? newestLastModified = null;
                // Every type compares its rows with the watermark the item had when the run began;
                // the item ends on the newest row that any type sent.
                var runLastModified = item.LastModified;
                var sentLastModified = runLastModified;

                foreach (var group in groups)
                {
                    var sent = true;
                    foreach (var type in TypesOrder)
                    {
                        if ((item.DataType & type) != type)
                        {
                            continue;
                        }

                        var inputObj = processor.GetSyncInputObject(type, helper);
                        item.LastModified = runLastModified;
                        sent &= inputObj.ProcessInputRows(processor, item, group.Rows, updateItemLastExecuted, ElementsForBatch, new Rows(), ref newestLastModified);
                        if (!sentLastModified.HasValue || item.LastModified > sentLastModified)
                        {
                            sentLastModified = item.LastModified;
                        }
                    }

                    if (sent)
                    {
                        sentGroups.Add(group);
                    }
                }

                item.LastModified = sentLastModified;
                processor.SetInputProcessed(item, sentGroups, newestLastModified);
            }

            helper.Config.Save();
        }
    }
}
