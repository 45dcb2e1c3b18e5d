/*
 * Wraps one Row as a work-order record: each typed property reads or writes the row value stored
 * under a fixed key, so the object holds no data of its own beyond the row. CheckIsValid tells
 * whether the row has the two fields it needs. GetUniqueId derives an integer identity from the
 * order number, the phase and an optional external code, and CalcHash turns the field values into
 * a content hash. SyncProcessorConnection pairs the identity with the hash to store and compare
 * rows that carry no modification time.
 */
using System.Collections.Generic;

namespace econnect.sync
{
    public class RowExtraWorkOrder : RowExtraBase
    {
        /// <summary>
        /// These keys name the row values that both the getters and the setters use, so changing
        /// one constant moves a property to a different value in the row.
        /// </summary>
        public const string KeyNumber = "Number";
        public const string KeyReferenceCode = "ReferenceCode";
        public const string KeyReferenceDescription = "ReferenceDescription";
        public const string KeyPhaseCode = "PhaseCode";
        public const string KeyPhaseDescription = "PhaseDescription";
        public const string KeyToolingCode = "ToolingCode";
        public const string KeyToolingDescription = "ToolingDescription";
        public const string KeyQuantity = "Quantity";
        public const string KeyPreparationTime = "PreparationTime";
        public const string KeyProductionTime = "ProductionTime";
        public const string KeyClientName = "ClientName";
        public const string KeyMachineCode = "MachineCode";
        public const string KeyMachineName = "MachineName";
        public const string KeyStatus = "Status";
        public const string KeyComment = "Comment";
        public const string KeyExternalCode = "ExternalCode";

        public string Number
        {
            get { return Row.GetValueForKeyAsString(KeyNumber); }
            set { Row.SetValue(KeyNumber, value); }
        }
        public string ReferenceCode
        {
            get { return Row.GetValueForKeyAsString(KeyReferenceCode); }
            set { Row.SetValue(KeyReferenceCode, value); }
        }
        public string ReferenceDescription
        {
            get { return Row.GetValueForKeyAsString(KeyReferenceDescription); }
            set { Row.SetValue(KeyReferenceDescription, value); }
        }
        public string PhaseCode
        {
            get { return Row.GetValueForKeyAsString(KeyPhaseCode); }
            set { Row.SetValue(KeyPhaseCode, value); }
        }
        public string PhaseDescription
        {
            get { return Row.GetValueForKeyAsString(KeyPhaseDescription); }
            set { Row.SetValue(KeyPhaseDescription, value); }
        }
        public string ToolingCode
        {
            get { return Row.GetValueForKeyAsString(KeyToolingCode); }
            set { Row.SetValue(KeyToolingCode, value); }
        }
        public string ToolingDescription
        {
            get { return Row.GetValueForKeyAsString(KeyToolingDescription); }
            set { Row.SetValue(KeyToolingDescription, value); }
        }
        /// <summary>
        /// Quantity and the two times are read as nullable floats, and Status as a nullable short;
        /// each setter hands the nullable value, null included, to SetValue.
        /// </summary>
        public float? Quantity
        {
            get { return Row.GetValueForKeyAsFloat(KeyQuantity); }
            set { Row.SetValue(KeyQuantity, value); }
        }
        public float? PreparationTime
        {
            get { return Row.GetValueForKeyAsFloat(KeyPreparationTime); }
            set { Row.SetValue(KeyPreparationTime, value); }
        }
        public float? ProductionTime
        {
            get { return Row.GetValueForKeyAsFloat(KeyProductionTime); }
            set { Row.SetValue(KeyProductionTime, value); }
        }
        public string ClientName
        {
            get { return Row.GetValueForKeyAsString(KeyClientName); }
            set { Row.SetValue(KeyClientName, value); }
        }
        public string MachineCode
        {
            get { return Row.GetValueForKeyAsString(KeyMachineCode); }
            set { Row.SetValue(KeyMachineCode, value); }
        }
        public string MachineName
        {
            get { return Row.GetValueForKeyAsString(KeyMachineName); }
            set { Row.SetValue(KeyMachineName, value); }
        }
        public short? Status
        {
            get { return Row.GetValueForKeyAsShort(KeyStatus); }
            set { Row.SetValue(KeyStatus, value); }
        }
        public string Comment
        {
            get { return Row.GetValueForKeyAsString(KeyComment); }
            set { Row.SetValue(KeyComment, value); }
        }
        public string ExternalCode
        {
            get { return Row.GetValueForKeyAsString(KeyExternalCode); }
            set { Row.SetValue(KeyExternalCode, value); }
        }

        /// <summary>
        /// The row may be omitted: SetInputProcessed builds one instance with no row and assigns
        /// Row before each use.
        /// </summary>
        public RowExtraWorkOrder(Row row = null) : base(row)
        {      
        }

        /// <summary>
        /// Only Number and ReferenceCode are required. A row with an empty PhaseCode still passes,
        /// and its identity then ends in an empty phase, as in "WO-1001-".
        /// </summary>
        public override bool CheckIsValid()
        {
            return !SomeKeyNotExistOrEmptyValue(new[] { KeyNumber, KeyReferenceCode });
        }

        /// <summary>
        /// Number "1001", PhaseCode "20" and ExternalCode "X7" give "WO-1001-20-X7". A blank or
        /// whitespace ExternalCode is left out, giving "WO-1001-20". The int returned is that
        /// string's GetHashCode, not the string itself.
        /// </summary>
        protected override int GetUniqueId()
        {
            string workOrderId = $"WO-{Number}-{PhaseCode}";
            if (!string.IsNullOrWhiteSpace(ExternalCode))
            {
                workOrderId += $"-{ExternalCode}";
            }
            return workOrderId.GetHashCode();
        }

        public override string CalcHash()
        {
            // The fields enter in this fixed order, and the hash depends on it. Reordering or
            // inserting a field changes the hash of every row, so stored hashes stop matching and
            // HasChanged would then report unchanged rows as changed.
            var list = new List<string>() {
                Number, ReferenceCode, ReferenceDescription, PhaseCode, PhaseDescription, ToolingCode, ToolingDescription,
                Globals.FloatToString(Quantity), ClientName, MachineCode, MachineName,
                Globals.ShortToString(Status), Comment
            };
            // The optional times and ExternalCode are appended only when set, so a missing value
            // does not shift the hash. Adding one, such as PreparationTime going from null to 1.5,
            // does change it. A ProductionTime keeps the PreparationTime's place, even empty, so a
            // value moved from one time to the other changes the hash too.
            if (PreparationTime.HasValue || ProductionTime.HasValue)
            {
                list.Add(Globals.FloatToString(PreparationTime));
            }
            if (ProductionTime.HasValue)
            {
                list.Add(Globals.FloatToString(ProductionTime));
            }
            if (!string.IsNullOrWhiteSpace(ExternalCode))
            {
                list.Add(ExternalCode);
            }

            return Globals.CalcHash(list.ToArray());
        }
    }
}
