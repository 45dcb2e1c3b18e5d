/*
 * Adapts one data-source connection to the processor interface used by the sync stages. Before
 * each input query it sets a LastModified variable. After processing, it stores content hashes of
 * the rows when no timestamp was found, so HasChanged can later compare either by timestamp or by
 * stored hash. It also keeps one lazily created input handler per input type, and passes output
 * requests and disposal through to the connection.
 */
using System;
using System.Collections.Generic;

namespace econnect.sync
{
    public class SyncProcessorConnection : ISyncProcessor, IDisposable
    {
        /// <summary>
        /// The connection is owned here and disposed by Dispose; the local store holds the hashes
        /// that SetInputProcessed writes and HasChanged reads.
        /// </summary>
        private IConnection mConnection;
        private ILocalStore mLocalStore;
        private ISyncDelegate mDelegate;
        private DataSource mDataSource;

        public ILocalStore LocalStore => mLocalStore;

        public DataSource DataSource => mDataSource;

        /// <summary>
        /// GetSyncInputObject fills this map with one handler per input type, built with the helper
        /// passed on the first request for that type.
        /// </summary>
        private IDictionary<SyncDataTypeInput, ISyncInputObj> mSyncInputObjects = new Dictionary<SyncDataTypeInput, ISyncInputObj>();

        public SyncProcessorConnection(IConnection connection, ILocalStore localStore, ISyncDelegate del, DataSource dataSource)
        {
            mConnection = connection;
            mLocalStore = localStore;
            mDelegate = del;
            mDataSource = dataSource;
        }

        public DateTime GetCurrentDateTime()
        {
            return mConnection.GetCurrentDateTime();
        }

        /// <summary>
        /// Without a last-modified value the query gets SyncItem.DefaultLastModified instead, so
        /// the variable is always set. The date is formatted with Row.DateTimeFormat and passed to
        /// the connection as a named variable before the expression runs.
        /// </summary>
        public RowsGroupped ExecuteInput(string expression, DateTime? lastModified)
        {
            var variables = new List<FieldNameValue>();

            DateTime dtLastModified;
            if (lastModified.HasValue)
            {
                dtLastModified = lastModified.Value;
            }
            else
            {
                dtLastModified = SyncItem.DefaultLastModified;
            }
            variables.Add(new FieldNameValue("LastModified", dtLastModified.ToString(Row.DateTimeFormat)));

            mConnection.SetVariables(variables.ToArray());
            return mConnection.ExecuteInput(expression);
        }

        public void SetInputProcessed(SyncItemInput item, RowsGroupped groups, DateTime? newestLastModified)
        {
            // Hashes are stored only when the groups produced no newest timestamp and hold at
            // least one group. DataType is tested as bit flags, so one item may store several
            // kinds per row: with Reference and WorkOrder set, each row is stored under both the
            // "RE-" and the "WO-" prefix.
            if (!newestLastModified.HasValue && groups.Count > 0)
            {
                // Store values for subsequent hash detection if LastModified is not available
                var storeRef = (item.DataType & SyncDataTypeInput.Reference) == SyncDataTypeInput.Reference;
                var storePhase = (item.DataType & SyncDataTypeInput.Phase) == SyncDataTypeInput.Phase;
                var storePR = (item.DataType & SyncDataTypeInput.PhaseReference) == SyncDataTypeInput.PhaseReference;
                var storeComp = (item.DataType & SyncDataTypeInput.Component) == SyncDataTypeInput.Component;
                var storeWO = (item.DataType & SyncDataTypeInput.WorkOrder) == SyncDataTypeInput.WorkOrder;
                var storeWKR = (item.DataType & SyncDataTypeInput.Worker) == SyncDataTypeInput.Worker;
                var storeWOW = (item.DataType & SyncDataTypeInput.WorkOrderWorker) == SyncDataTypeInput.WorkOrderWorker;
                var storeCT = (item.DataType & SyncDataTypeInput.CycleTime) == SyncDataTypeInput.CycleTime;

                // One wrapper per type is reused for every row; only its Row is reassigned before
                // each UniqueId and CalcHash.
                var objRef = new RowExtraReference();
                var objPh = new RowExtraPhase();
                var objPR = new RowExtraPhaseReference();
                var objComp = new RowExtraComponent();
                var objWO = new RowExtraWorkOrder();
                var objWKR = new RowExtraWorker();
                var objWOW = new RowExtraWorkOrderWorker();
                var objCT = new RowExtraCycleTime();
                foreach (RowGroup rg in groups)
                {
                    foreach (Row row in rg.Rows)
                    {
                        if (storeRef)
                        {
                            objRef.Row = row;
                            mLocalStore.StoreHashForId(objRef.UniqueId, objRef.CalcHash(), "RE-");
                        }
                        if (storePhase)
                        {
                            objPh.Row = row;
                            mLocalStore.StoreHashForId(objPh.UniqueId, objPh.CalcHash(), "PH-");
                        }
                        if (storePR)
                        {
                            objPR.Row = row;
                            mLocalStore.StoreHashForId(objPR.UniqueId, objPR.CalcHash(), "PR-");
                        }
                        if (storeComp)
                        {
                            objComp.Row = row;
                            mLocalStore.StoreHashForId(objComp.UniqueId, objComp.CalcHash(), "CO-");
                        }
                        if (storeWO)
                        {
                            objWO.Row = row;
                            mLocalStore.StoreHashForId(objWO.UniqueId, objWO.CalcHash(), "WO-");
                        }
                        if (storeWKR)
                        {
                            objWKR.Row = row;
                            mLocalStore.StoreHashForId(objWKR.UniqueId, objWKR.CalcHash(), "WK-");
                        }
                        if (storeWOW)
                        {
                            objWOW.Row = row;
                            mLocalStore.StoreHashForId(objWOW.UniqueId, objWOW.CalcHash(), "WOW-");
                        }
                        if (storeCT)
                        {
                            objCT.Row = row;
                            mLocalStore.StoreHashForId(objCT.UniqueId, objCT.CalcHash(), "CT-");
                        }
                    }
                }
            }

            // The connection is notified in every case, after any hashes are written.
            mConnection.SetInputProcessed(groups, newestLastModified);
        }

        public bool HasChanged(RowExtraBase o, DateTime? itemLastModified)
        {
            // A record with its own timestamp is compared by time. It counts as changed when the
            // item has no stored time or when the record is strictly newer, so 10:05 against 10:00
            // is a change and 10:00 against 10:00 is not.
            if (o.LastModified.HasValue)
            {
                if (!itemLastModified.HasValue)
                {
                    return true;
                }
                else
                {
                    return o.LastModified.Value > itemLastModified.Value;
                }
            }
            else
            {
                // Without a timestamp, the record's current hash is compared with the one
                // SetInputProcessed stored under its UniqueId; any difference counts as a change.
                return o.CalcHash() != mLocalStore.GetHashForId(o.UniqueId);
            }
        }

        public ISyncInputObj GetSyncInputObject(SyncDataTypeInput inputType, SyncHelper helper)
        {
            ISyncInputObj obj = null;
            if (mSyncInputObjects.TryGetValue(inputType, out obj))
            {
                return obj;
            }

            // An inputType that matches no case, such as a combination of flags, leaves obj null,
            // and that null is cached and returned on later calls.
            switch (inputType)
            {
                case SyncDataTypeInput.Reference:
                    obj = new SyncInputReference(helper);
                    break;
                case SyncDataTypeInput.Phase:
                    obj = new SyncInputPhase(helper);
                    break;
                case SyncDataTypeInput.PhaseReference:
                    obj = new SyncInputPhaseReference(helper);
                    break;
                case SyncDataTypeInput.Component:
                    obj = new SyncInputComponent(helper);
                    break;
                case SyncDataTypeInput.WorkOrder:
                    obj = new SyncInputWorkOrder(helper);
                    break;
                case SyncDataTypeInput.Worker:
                    obj = new SyncInputWorker(helper);
                    break;
                case SyncDataTypeInput.WorkOrderWorker:
                    obj = new SyncInputWorkOrderWorker(helper);
                    break;
                case SyncDataTypeInput.CycleTime:
                    obj = new SyncInputCycleTime(helper);
                    break;
            }
            mSyncInputObjects.Add(inputType, obj);

            return obj;
        }

        public bool ExecuteOutput(SyncDataTypeOutput outputType, IRemoteData remoteData, ref DateTime? lastDateTime)
        {
            // lastDateTime is passed by reference so the connection can update it.
            return mConnection.ExecuteOutput(outputType, remoteData, ref lastDateTime);
        }

        public void Dispose()
        {
            // The connection is set to null after disposal, so calling Dispose twice disposes it
            // only once.
            if (mConnection != null)
            {
                mConnection.Dispose();
                mConnection = null;
            }
        }
    }
}
