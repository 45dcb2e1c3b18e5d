using System;

namespace econnect.sync
{
    /// <summary>
    /// The base of every connection: it keeps the data source and the delegate, and sends each
    /// output type to its own method.
    /// </summary>
    public abstract class ConnectionBase<T> : IConnection where T : DataSource
    {
        public T DataSource { get; private set; }

        public ISyncDelegate Delegate { get; private set; }

        public ConnectionBase(T dataSource, ISyncDelegate del)
        {
            DataSource = dataSource;
            Delegate = del;
        }

        public abstract bool IsOpen { get; }

        public abstract bool Open(string source);

        public abstract void Close();

        public abstract void SetVariables(FieldNameValue[] variables);

        public abstract RowsGroupped ExecuteInput(string expression);

        public abstract void SetInputProcessed(RowsGroupped groups, DateTime? newestLastModified);

        /// <summary>
        /// The type is one value, not a combination. An unknown type returns false.
        /// </summary>
        public bool ExecuteOutput(SyncDataTypeOutput outputType, IRemoteData remoteData, ref DateTime? lastDateTime)
        {
            switch (outputType)
            {
                case SyncDataTypeOutput.GeneralProduction:
                    return ExecuteOutputGeneralProduction((RemoteDataGeneralProduction)remoteData, ref lastDateTime);
                case SyncDataTypeOutput.Users:
                    return ExecuteOutputUsers((RemoteDataUsers)remoteData, ref lastDateTime);
                case SyncDataTypeOutput.Machines:
                    return ExecuteOutputMachines((RemoteDataMachines)remoteData, ref lastDateTime);
                default:
                    return false;
            }
        }

        protected abstract bool ExecuteOutputGeneralProduction(RemoteDataGeneralProduction remoteData, ref DateTime? lastDateTime);

        protected abstract bool ExecuteOutputUsers(RemoteDataUsers remoteData, ref DateTime? lastDateTime);

        protected abstract bool ExecuteOutputMachines(RemoteDataMachines remoteData, ref DateTime? lastDateTime);

        /// <summary>
        /// This machine's clock, for sources that have no clock of their own to ask.
        /// </summary>
        public virtual DateTime GetCurrentDateTime()
        {
            return DateTime.Now;
        }

        public abstract void Dispose();
    }
}
