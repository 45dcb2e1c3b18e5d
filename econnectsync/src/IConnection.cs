/*
 * Contract for a disposable data-source connection that opens from a source string, takes
 * variables, runs input expressions into grouped rows, marks them processed, and runs outputs.
 */
using System;
using log4net;
using CSScriptLib;

namespace econnect.sync
{
    public interface IConnection : IDisposable
    {
        bool IsOpen { get; }

        bool Open(string source);
        void Close();

        void SetVariables(FieldNameValue[] variables);

        RowsGroupped ExecuteInput(string expression);
        void SetInputProcessed(RowsGroupped groups, DateTime? newestLastModified);

        /// <summary>
        /// The ref parameter lets an implementation update the caller's last date and time as well
        /// as return a bool.
        /// </summary>
        bool ExecuteOutput(SyncDataTypeOutput outputType, IRemoteData remoteData, ref DateTime? lastDateTime);

        DateTime GetCurrentDateTime();
    }
}
