/*
 * Holds the service base URL, the relative endpoint paths that GetFullUrl appends to it, the HTTP
 * timeout and the production page size.
 */
namespace econnect.sync {
    public static class ApiConstants {
        /// <summary>
        /// A static field rather than a const, so it can be reassigned at run time; GetFullUrl
        /// reads it on every request.
        /// </summary>
        public static string BaseUrl = "https://api.vendor.example/";
        /// <summary>
        /// Each batch path is built from this prefix at compile time.
        /// </summary>
        internal const string PathBatch = "Batch/";
        internal const string PathBatchReferences = PathBatch + "References/";
        internal const string PathBatchPhases = PathBatch + "Phases/";
        internal const string PathBatchPhaseReferences = PathBatch + "PhaseReferences/";
        internal const string PathBatchComponents = PathBatch + "Components/";
        internal const string PathBatchWorkOrders = PathBatch + "WorkOrders/";
        internal const string PathBatchWorkers = PathBatch + "Workers/";
        internal const string PathBatchWorkOrderWorkers = PathBatch + "WorkOrderWorkers/";
        internal const string PathBatchCycleTimes = PathBatch + "CycleTimes/";
        internal const string PathMachineProduction = "MachineProduction/";
        internal const string PathMachineProductionGeneral = PathMachineProduction + "General/";
        internal const string PathUser = "User/";
        internal const string PathMachinev2 = "Machinev2/";
        internal const string PathMachineStops = "MachineStops/";
        /// <summary>
        /// In seconds; the ApiClient constructor uses it as HttpClient.Timeout.
        /// </summary>
        internal const short WebServiceTimeoutSeconds = 90;
        /// <summary>
        /// The Limit of each general production request; a shorter page is the last one.
        /// </summary>
        internal const ushort GeneralProductionPageSize = 50;
    }
}
