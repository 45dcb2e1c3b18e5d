/*
 * Typed view over a Row describing a worker with name, email, code and language. A row is valid
 * with name, email and code. Its identity and content hash are built from those three, with the
 * language also in the hash.
 */
namespace econnect.sync {
    using System;

    public class RowExtraWorker : RowExtraBase
    {
        public const String KeyName = "Name";
        public const String KeyEmail = "Email";
        public const String KeyWorkerCode = "WorkerCode";
        /// <summary>
        /// The Row key is "Language", not the constant's name.
        /// </summary>
        public const String KeyLanguageId = "Language";

        public String Name
        {
            get { return Row.GetValueForKeyAsString(KeyName); }
            set { Row.SetValue(KeyName, value); }
        }

        public String Email
        {
            get { return Row.GetValueForKeyAsString(KeyEmail); }
            set { Row.SetValue(KeyEmail, value); }
        }

        public String WorkerCode
        {
            get { return Row.GetValueForKeyAsString(KeyWorkerCode); }
            set { Row.SetValue(KeyWorkerCode, value); }
        }

        public int? LanguageId
        {
            get { return Row.GetValueForKeyAsInt(KeyLanguageId); }
            set { Row.SetValue(KeyLanguageId, value); }
        }

        public RowExtraWorker(Row row = null) : base(row) { }

        public override bool CheckIsValid()
        {
            return !SomeKeyNotExistOrEmptyValue(
                KeyName, KeyEmail, KeyWorkerCode);
        }
        /// <summary>
        /// Email is part of the identity, so a worker whose email changes gets a new id.
        /// </summary>
        protected override int GetUniqueId()
        {
            return ("WK-" + Name + "-" + Email + "-" + WorkerCode).GetHashCode();
        }

        /// <summary>
        /// The int? LanguageId is widened to float? to fit Globals.FloatToString.
        /// </summary>
        public override string CalcHash()
        {
            return Globals.CalcHash(
                    Name,
                    Email,
                    WorkerCode,
                    Globals.FloatToString(LanguageId)
                );
        }
    }
}//end namespace econnect.sync
