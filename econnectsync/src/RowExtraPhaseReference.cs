/*
 * Typed view over a Row linking a phase to a reference, with a description and a picture that is
 * either a file path or an inline value. A row is valid with both codes, and its identity comes
 * from them. The hash also covers the picture and, when present, the description. Rows with any
 * picture report huge data.
 */
namespace econnect.sync {
    using System;

    public class RowExtraPhaseReference : RowExtraBase
    {
        public const String KeyPhaseCode = "PhaseCode";
        public const String KeyReferenceCode = "ReferenceCode";
        public const String KeyDescription = "Description";
        public const String KeyPictureFile = "PictureFile";
        public const String KeyPicture = "Picture";
        public const String KeyPictureFileName = "PictureFileName";

        public String PhaseCode
        {
            get { return Row.GetValueForKeyAsString(KeyPhaseCode); }
            set { Row.SetValue(KeyPhaseCode, value); }
        }

        public String ReferenceCode
        {
            get { return Row.GetValueForKeyAsString(KeyReferenceCode); }
            set { Row.SetValue(KeyReferenceCode, value); }
        }

        public String Description
        {
            get { return Row.GetValueForKeyAsString(KeyDescription); }
            set { Row.SetValue(KeyDescription, value); }
        }

        /// <summary>
        /// The path is trimmed. A non-blank path naming no existing file reads as an empty string,
        /// and a null value stays null. For example, " a.png " reads as "a.png" only while that
        /// file exists.
        /// </summary>
        public String PictureFile
        {
            get
            {
                var result = Row.GetValueForKeyAsString(KeyPictureFile)?.Trim();
                if (!String.IsNullOrWhiteSpace(result) && !System.IO.File.Exists(result))
                {
                    return String.Empty;
                }
                return result;
            }
            set { Row.SetValue(KeyPictureFile, value); }
        }

        public String Picture
        {
            get { return Row.GetValueForKeyAsString(KeyPicture); }
            set { Row.SetValue(KeyPicture, value); }
        }

        public String PictureFileName
        {
            get { return Row.GetValueForKeyAsString(KeyPictureFileName); }
            set { Row.SetValue(KeyPictureFileName, value); }
        }

        public RowExtraPhaseReference(Row row = null) : base(row) { }

        /// <summary>
        /// Description and the picture fields are optional.
        /// </summary>
        public override bool CheckIsValid()
        {
            return !SomeKeyNotExistOrEmptyValue(
                KeyPhaseCode, KeyReferenceCode);
        }

        /// <summary>
        /// Same pattern as the other views, with the "PR-" prefix keeping these ids apart from
        /// other row kinds built from the same codes.
        /// </summary>
        protected override int GetUniqueId()
        {
            return ("PR-" + PhaseCode + "-" + ReferenceCode).GetHashCode();
        }

        /// <summary>
        /// The inline Picture wins when it is non-blank; otherwise PictureFile is hashed, which may
        /// be null or empty when the file is missing. Description is added only when non-empty, so
        /// a row with no description and one with an empty description hash the same.
        /// </summary>
        public override string CalcHash()
        {
            var inputs = new System.Collections.Generic.List<string>() 
            {
                PhaseCode,
                ReferenceCode
            };
            if (!string.IsNullOrWhiteSpace(Picture))
            {
                inputs.Add(Picture);
            }
            else
            {
                inputs.Add(PictureFile);
            }
            if (!string.IsNullOrEmpty(Description))
            {
                inputs.Add(Description);
            }
            return Globals.CalcHash(inputs.ToArray());
        }

        /// <summary>
        /// Reads PictureFile through its getter, so a path to a deleted file no longer counts as
        /// huge data.
        /// </summary>
        protected override bool CheckHasHugeData()
        {
            return !String.IsNullOrWhiteSpace(PictureFile) || !String.IsNullOrWhiteSpace(Picture);
        }
    }

}//end namespace econnect.sync
