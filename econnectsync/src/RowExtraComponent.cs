/*
 * A view of a Row as a component line. Each property reads and writes a fixed key through the
 * Row's case-tolerant getters and SetValue. The unique id comes from the reference, component,
 * work order and phase. The hash also covers quantity and comment, so a change to those gives the
 * same id but a new hash.
 */
namespace econnect.sync
{
    public class RowExtraComponent : RowExtraBase
    {
        public const string KeyReferenceCode    = "ReferenceCode";
        public const string KeyComponentCode    = "ComponentCode";
        public const string KeyWorkOrderNumber  = "WorkOrderNumber";
        public const string KeyPhaseCode        = "PhaseCode";
        public const string KeyQuantity         = "Quantity";
        public const string KeyComment          = "Comment";

        public string ReferenceCode
        {
            get { return Row.GetValueForKeyAsString(KeyReferenceCode); }
            set { Row.SetValue(KeyReferenceCode, value); }
        }

        public string ComponentCode
        {
            get { return Row.GetValueForKeyAsString(KeyComponentCode); }
            set { Row.SetValue(KeyComponentCode, value); }
        }

        public string WorkOrderNumber
        {
            get { return Row.GetValueForKeyAsString(KeyWorkOrderNumber); }
            set { Row.SetValue(KeyWorkOrderNumber, value); }
        }

        public string PhaseCode
        {
            get { return Row.GetValueForKeyAsString(KeyPhaseCode); }
            set { Row.SetValue(KeyPhaseCode, value); }
        }

        /// <summary>
        /// Read with the float getter, so a comma or a dot both work as the decimal separator in
        /// string values.
        /// </summary>
        public float? Quantity
        {
            get { return Row.GetValueForKeyAsFloat(KeyQuantity); }
            set { Row.SetValue(KeyQuantity, value); }
        }

        public string Comment
        {
            get { return Row.GetValueForKeyAsString(KeyComment); }
            set { Row.SetValue(KeyComment, value); }
        }

        public RowExtraComponent(Row row = null) : base (row)
        {

        }

        /// <summary>
        /// If the reference code or component code is missing or empty, the row passes only when it
        /// has no quantity; otherwise it passes.
        /// </summary>
        public override bool CheckIsValid()
        {
            if (SomeKeyNotExistOrEmptyValue(KeyReferenceCode, KeyComponentCode))
            {
                return !Quantity.HasValue;
            }

            return true;
        }

        override protected int GetUniqueId()
        {
            // String concatenation treats null as empty, so a null and an empty field give the
            // same id. The ?? guards keep the "-" separators in place, so "CO-R-C--" marks both
            // the work order and the phase as absent.
            return ("CO-" + ReferenceCode + "-" + ComponentCode + "-" + (WorkOrderNumber ?? string.Empty) + "-" + (PhaseCode ?? string.Empty)).GetHashCode();
        }

        public override string CalcHash()
        {
            // Quantity is turned into a string through Globals.FloatToString before hashing,
            // together with the other five fields in a fixed order.
            return Globals.CalcHash(ReferenceCode, ComponentCode, WorkOrderNumber, PhaseCode, Globals.FloatToString(Quantity), Comment);
        }
    }
}
