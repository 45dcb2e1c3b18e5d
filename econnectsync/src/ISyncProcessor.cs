using System;

namespace econnect.sync
{
    /// <summary>
    /// Works one data source for the input and output items that use it.
    /// </summary>
    public interface ISyncProcessor : IDisposable
    {
        ILocalStore LocalStore { get; }

        DataSource DataSource { get; }

        RowsGroupped ExecuteInput(string expression, DateTime? lastModified);

        /// <summary>
        /// Called with the groups whose rows were all sent.
        /// </summary>
        void SetInputProcessed(SyncItemInput item, RowsGroupped groups, DateTime? newestLastModified);

        bool HasChanged(RowExtraBase o, DateTime? itemLastModified);

        ISyncInputObj GetSyncInputObject(SyncDataTypeInput inputType, SyncHelper helper);

        bool ExecuteOutput(SyncDataTypeOutput outputType, IRemoteData remoteData, ref DateTime? lastDateTime);
    }
}
