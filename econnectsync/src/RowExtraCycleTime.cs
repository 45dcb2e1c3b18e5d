/*
 * Typed view over a Row holding the cycle time of a reference on a machine; each property reads or
 * writes the Row key named by its constant. A row is valid with a machine code, a reference code
 * and a cycle time. Its identity comes from the two codes, and its content hash also covers the
 * numeric fields, turned into strings by Globals helpers.
 */
namespace econnect.sync {
    using System;

    public class RowExtraCycleTime : RowExtraBase
    {
        public const String KeyMachineCode = "MachineCode";
        public const String KeyMachineName = "MachineName";
        public const String KeyReferenceCode = "ReferenceCode";
        public const String KeyReferenceDescription = "ReferenceDescription";
        public const String KeyCycleTime = "CycleTime";
        public const String KeyMachineCycles = "MachineCycles";
        public const String KeyUnitsCycle = "UnitsCycle";

        public String ReferenceCode
        {
            get { return Row.GetValueForKeyAsString(KeyReferenceCode); }
            set { Row.SetValue(KeyReferenceCode, value); }
        }

        public String ReferenceDescription
        {
            get { return Row.GetValueForKeyAsString(KeyReferenceDescription); }
            set { Row.SetValue(KeyReferenceDescription, value); }
        }

        public String MachineCode
        {
            get { return Row.GetValueForKeyAsString(KeyMachineCode); }
            set { Row.SetValue(KeyMachineCode, value); }
        }

        public String MachineName
        {
            get { return Row.GetValueForKeyAsString(KeyMachineName); }
            set { Row.SetValue(KeyMachineName, value); }
        }

        public double? CycleTime
        {
            get { return Row.GetValueForKeyAsDouble(KeyCycleTime); }
            set { Row.SetValue(KeyCycleTime, value); }
        }

        public int? MachineCycles
        {
            get { return Row.GetValueForKeyAsInt(KeyMachineCycles); }
            set { Row.SetValue(KeyMachineCycles, value); }
        }

        public int? UnitsCycle
        {
            get { return Row.GetValueForKeyAsInt(KeyUnitsCycle); }
            set { Row.SetValue(KeyUnitsCycle, value); }
        }
        /// <summary>
        /// With no argument Row starts as null and is assigned later through the Row property.
        /// </summary>
        public RowExtraCycleTime(Row row = null) : base(row) { }

        /// <summary>
        /// CycleTime only has to be present and non-null, so a cycle time of zero passes.
        /// </summary>
        public override bool CheckIsValid()
        {
            return !SomeKeyNotExistOrEmptyValue(
                KeyMachineCode, KeyReferenceCode, KeyCycleTime);
        }

        /// <summary>
        /// A null code joins as an empty text, so machine "M1" and reference "R7" give "CT-M1-R7"
        /// before hashing; equal codes give equal ids within one process.
        /// </summary>
        protected override int GetUniqueId()
        {
            return ("CT-" + MachineCode + "-" + ReferenceCode).GetHashCode();
        }

        /// <summary>
        /// MachineName, ReferenceDescription and LastModified are not hashed, so changing only them
        /// leaves the hash unchanged.
        /// </summary>
        public override string CalcHash()
        {
            return Globals.CalcHash(
                    MachineCode, ReferenceCode,
                    Globals.DoubleToString(CycleTime),
                    Globals.IntToString(MachineCycles),
                    Globals.IntToString(UnitsCycle)
                );
        }
    }
}//end namespace econnect.sync
