/*
 * One journal entry: a binary id and the full path of its file. Entries are compared by value so
 * that TransactionDao can remove the matching entry from a list it has just read back from JSON.
 */
using System;

namespace PELDEBEX.ServerCluster.Personal.ShrinkTools.TransactionDao
{
    [Serializable]
    public class TransactionItem
    {
        private string m_fullPath;

        public TransactionItem(Guid binaryFileId, string fullPath)
        {
            BinaryFileId = binaryFileId;
            FullPath = fullPath;
        }

        public TransactionItem()
        {
        }

        public string FullPath
        {
            get => m_fullPath;

            // Paths are stored lower-cased, so two paths that differ only in case compare equal; a
            // null value throws here.
            set => m_fullPath = value.ToLowerInvariant();
        }

        public Guid BinaryFileId { get; set; }

        public override bool Equals(object obj)
        {
            if (obj == this)
            {
                return true;
            }

            if (obj == null)
            {
                return false;
            }

            if (obj.GetType() != GetType())
            {
                return false;
            }

            var tmp = (TransactionItem)obj;
            return BinaryFileId == tmp.BinaryFileId && FullPath == tmp.FullPath;
        }

        public static bool operator ==(TransactionItem obj1, TransactionItem obj2)
        {
            // The casts to object make these comparisons by reference, so they do not call this
            // operator again.
            if ((object)obj1 == (object)obj2)
            {
                return true;
            }

            if ((object)obj1 == null || (object)obj2 == null)
            {
                return false;
            }

            return obj1.Equals(obj2);
        }

        public static bool operator !=(TransactionItem obj1, TransactionItem obj2)
        {
            return !(obj1 == obj2);
        }

        public override int GetHashCode()
        {
            // Hashes the same two values that Equals compares, so equal items give equal hashes.
            return string.Format("{0}{1}", BinaryFileId, FullPath).GetHashCode();
        }
    }
}
