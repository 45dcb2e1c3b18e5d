namespace econnect.sync
{
    [System.Flags]
    public enum SyncDataTypeOutput : int
    {
        GeneralProduction = 1,
        Users = 1 << 1,
        /// <summary>
        /// Machines has value 3, the same as GeneralProduction | Users.
        /// </summary>
        Machines = 3,
    }
}
