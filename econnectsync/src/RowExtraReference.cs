/*
 * Typed view over a Row describing a reference, with a code, description, active flag and an
 * optional picture given as a file path or inline. A row is valid with a code alone, and its
 * identity comes from that code. The hash covers the text fields, the active flag and whichever
 * picture source is present. Rows with a picture report huge data.
 */
namespace econnect.sync {
    using System;

    public class RowExtraReference : RowExtraBase
    {
        public const String KeyCode = "Code";
        public const String KeyDescription = "Description";
        public const String KeyIsActive = "IsActive";
        public const String KeyPictureFile = "PictureFile";
        public const String KeyPicture = "Picture";
        public const String KeyPictureFileName = "PictureFileName";

        public String Code
        {
            get { return Row.GetValueForKeyAsString(KeyCode); }
            set { Row.SetValue(KeyCode, value); }
        }

        public String Description
        {
            get { return Row.GetValueForKeyAsString(KeyDescription); }
            set { Row.SetValue(KeyDescription, value); }
        }

        /// <summary>
        /// When the Row gives no bool value, the reference counts as active.
        /// </summary>
        public bool IsActive
        {
            get { return Row.GetValueForKeyAsBool(KeyIsActive) ?? true; }
            set { Row.SetValue(KeyIsActive, value); }
        }

        /// <summary>
        /// A non-blank path naming no existing file reads as null here, not as an empty string.
        /// </summary>
        public String PictureFile
        {
            get
            {
                var result = Row.GetValueForKeyAsString(KeyPictureFile)?.Trim();
                if (!String.IsNullOrWhiteSpace(result) && !System.IO.File.Exists(result) )
                {
                                           return null;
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

        public RowExtraReference(Row row = null) : base(row) { }

        public override bool CheckIsValid()
        {   
            return !SomeKeyNotExistOrEmptyValue(KeyCode);
        }

        protected override int GetUniqueId()
        {
            // Only the code makes the identity, so a changed description keeps the same id and
            // shows up as a changed hash instead.
            return ("RE-" + Code).GetHashCode();
        }

        /// <summary>
        /// An existing picture file is preferred over the inline Picture, which is used only when
        /// no file path is left. For example, if the file was deleted and Picture is set, Picture
        /// is hashed; with neither, only three values are hashed.
        /// </summary>
        public override string CalcHash()
        {
            if (!String.IsNullOrWhiteSpace(PictureFile))
            {
                return Globals.CalcHash(Code, Description, Globals.BoolToString(IsActive), PictureFile);
            }
            if (!String.IsNullOrWhiteSpace(Picture))
            {
                return Globals.CalcHash(Code, Description, Globals.BoolToString(IsActive), Picture);
            }
            else
            {
                return Globals.CalcHash(Code, Description, Globals.BoolToString(IsActive));
            }
        }

        /// <summary>
        /// True when the path names an existing file or inline picture data is present.
        /// </summary>
        protected override bool CheckHasHugeData()
        {
            return !String.IsNullOrWhiteSpace(PictureFile) || !String.IsNullOrWhiteSpace(Picture);
        }
    }
}//end namespace econnect.sync
