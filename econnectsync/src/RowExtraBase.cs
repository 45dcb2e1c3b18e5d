/*
 * Base for typed views over a Row. Subclasses expose Row keys as properties and define validity, a
 * content hash and an identity, while the base supplies LastModified and a shared check for keys
 * that are missing or empty.
 */
namespace econnect.sync {
    using System;

    public abstract class RowExtraBase
    {
        public const String KeyLastModified = "LastModified"; 
        public Row Row { get; set; }

        public RowExtraBase(Row row)
        {
            Row = row;
        }

        public abstract bool CheckIsValid();
        protected abstract int GetUniqueId();
        /// <summary>
        /// Recomputed by the subclass on every read, so it follows the current Row values.
        /// </summary>
        public int UniqueId
        {
            get { return GetUniqueId(); }
        }
        public abstract String CalcHash();
        public DateTime? LastModified
        {
            get { return Row.GetValueForKeyAsDateTime(KeyLastModified); }
            set { Row.SetValue(KeyLastModified, value); }
        }

        /// <summary>
        /// Returns true at the first key that ValidateKey rejects, whose value is null or whose
        /// value is an empty string. ValidateKey may rewrite the key through ref, so the log shows
        /// both forms. A whitespace-only string counts as present.
        /// </summary>
        protected bool SomeKeyNotExistOrEmptyValue(params String[] keys)
        {
            String key;
            foreach ( var k in keys)
            {
                key = k;
                if (!Row.ValidateKey(ref key) ||
                    Row[key] == null || (Row[key] is String && (String)Row[key] == String.Empty))
                {
                    Console.WriteLine("Invalid Key (" + GetType().Name + ") => " + k + " (" + key + ")" );
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// False unless a subclass overrides it, as the picture-carrying views do.
        /// </summary>
        protected virtual bool CheckHasHugeData()
        {
            return false;
        }

        public bool HasHugeData
        {
            get
            {
                return CheckHasHugeData();
            }
        }
    }
}//end namespace econnect.sync
