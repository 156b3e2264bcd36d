/*
 * Declares a TransactionItem list property, adding items as an array and removing them one at a
 * time.
 */
using System.Collections.Generic;

namespace PELDEBEX.ServerCluster.Personal.ShrinkTools.TransactionDao
{
    public interface ITransactionDao
    {
        IList<TransactionItem> TransactionItems { get; }

        void Add(TransactionItem[] transactionItems);
        void Remove(TransactionItem transactionItem);
    }
}
