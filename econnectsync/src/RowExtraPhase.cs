/*
 * A view of a Row as a phase with a code and a description. The id depends only on the code, while
 * the hash also covers the description, so editing a description keeps the id and changes the
 * hash.
 */
namespace econnect.sync
{
    public class RowExtraPhase : RowExtraBase
    {
        public const string KeyCode = "Code";
        public const string KeyDescription = "Description";

        public string Code
        {
            get { return Row.GetValueForKeyAsString(KeyCode); }
            set { Row.SetValue(KeyCode, value); }
        }

        public string Description
        {
            get { return Row.GetValueForKeyAsString(KeyDescription); }
            set { Row.SetValue(KeyDescription, value); }
        }

        public RowExtraPhase(Row row = null) : base (row)
        {

        }

        /// <summary>
        /// A phase is valid only when its Code key is present and not empty.
        /// </summary>
        public override bool CheckIsValid()
        {
            if (SomeKeyNotExistOrEmptyValue(KeyCode))
            {
                return false;
            }

            return true;
        }

        override protected int GetUniqueId()
        {
            // The "PH-" prefix keeps a phase id separate from other row kinds that hash their own
            // prefixed strings.
            return ("PH-" + Code).GetHashCode();
        }

        public override string CalcHash()
        {
            return Globals.CalcHash(Code, Description);
        }
    }
}
