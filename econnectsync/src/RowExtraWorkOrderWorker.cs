/*
 * Typed view over a Row recording a worker's time on a work-order phase. Each property reads or
 * writes the Row key named by its constant. A row is valid with the order number, reference and
 * phase codes and both dates. Its identity comes from those codes, the optional worker, the start
 * day and an optional external code. The content hash also covers the end date, quantity and
 * comment.
 */
namespace econnect.sync {
    using System;

    public class RowExtraWorkOrderWorker : RowExtraBase
    {
        public const String KeyOTNumber = "OTNumber";
        public const String KeyReferenceCode = "ReferenceCode";
        public const String KeyPhaseCode = "PhaseCode";
        public const String KeyWorkerCode = "WorkerCode";
        public const String KeyStartDate = "StartDate";
        public const String KeyEndDate = "EndDate";
        public const String KeyQuantity = "Quantity";
        public const String KeyComment = "Comment";
        public const String KeyOTExternalCode = "OTExternalCode";

        public String OTNumber
        {
            get { return Row.GetValueForKeyAsString(KeyOTNumber); }
            set { Row.SetValue(KeyOTNumber, value); }
        }

        public String ReferenceCode
        {
            get { return Row.GetValueForKeyAsString(KeyReferenceCode); }
            set { Row.SetValue(KeyReferenceCode, value); }
        }

        public String PhaseCode
        {
            get { return Row.GetValueForKeyAsString(KeyPhaseCode); }
            set { Row.SetValue(KeyPhaseCode, value); }
        }

        public String WorkerCode
        {
            get { return Row.GetValueForKeyAsString(KeyWorkerCode); }
            set { Row.SetValue(KeyWorkerCode, value); }
        }

        public DateTime? StartDate
        {
            get { return Row.GetValueForKeyAsDateTime(KeyStartDate); }
            set { Row.SetValue(KeyStartDate, value); }
        }

        public DateTime? EndDate
        {
            get { return Row.GetValueForKeyAsDateTime(KeyEndDate); }
            set { Row.SetValue(KeyEndDate, value); }
        }

        public float? Quantity
        {
            get { return Row.GetValueForKeyAsFloat(KeyQuantity); }
            set { Row.SetValue(KeyQuantity, value); }
        }

        public String Comment
        {
            get { return Row.GetValueForKeyAsString(KeyComment); }
            set { Row.SetValue(KeyComment, value); }
        }

        public String OTExternalCode
        {
            get { return Row.GetValueForKeyAsString(KeyOTExternalCode); }
            set { Row.SetValue(KeyOTExternalCode, value); }
        }

        public RowExtraWorkOrderWorker(Row row = null) : base(row) { }

        /// <summary>
        /// WorkerCode, Quantity, Comment and OTExternalCode are optional; a missing start or end
        /// date makes the row invalid even when all codes are present.
        /// </summary>
        public override bool CheckIsValid()
        {
            return !SomeKeyNotExistOrEmptyValue(
                KeyOTNumber, KeyReferenceCode, KeyPhaseCode) &&
                this.StartDate.HasValue &&
                this.EndDate.HasValue;
        }

        /// <summary>
        /// StartDate.Value throws when StartDate is null, so this is only usable on rows that pass
        /// CheckIsValid. Only the day, month and year go into the id, so two entries for the same
        /// codes and worker on one day get the same id. For example, order "100", reference "R1",
        /// phase "P2" and no worker give "WOW-100-R1-P2--" followed by eight date digits.
        /// </summary>
        protected override int GetUniqueId()
        {
            var id = "WOW-" + OTNumber + "-" + ReferenceCode + "-" + PhaseCode + "-" +
                (WorkerCode ?? String.Empty) + "-" + this.StartDate.Value.ToString("ddMMyyyy");
            if (!String.IsNullOrWhiteSpace(OTExternalCode))
            {
                // Appended with no separator, so the external code runs straight on from the date
                // digits.
                id += OTExternalCode;
            }

            return id.GetHashCode();
        }

        /// <summary>
        /// A null WorkerCode is hashed as empty, so null and empty workers match. A blank
        /// OTExternalCode is left out, so it hashes the same as an absent one.
        /// </summary>
        public override string CalcHash()
        {
            var inputs = new System.Collections.Generic.List<string>() {
                    OTNumber, ReferenceCode, PhaseCode,
                    WorkerCode ?? String.Empty, 
                    Globals.DateTimeToString(StartDate),
                    Globals.DateTimeToString(EndDate),
                    Globals.FloatToString(Quantity),
                    Comment
            };
            if (!String.IsNullOrWhiteSpace(OTExternalCode))
            {
                inputs.Add(OTExternalCode);
            }
            return Globals.CalcHash(
                inputs.ToArray()
            );
        }
    }
}//end namespace econnect.sync
