/*
 * Keeps the shrink journal in a JSON file: a list of TransactionItem entries naming files whose
 * database rows are being removed. Add and Remove each reread the file, change the list and write
 * the whole list back, so the file stays the reference copy.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.Json;

namespace PELDEBEX.ServerCluster.Personal.ShrinkTools.TransactionDao
{
    public class TransactionDao : ITransactionDao
    {
        private static readonly ILogger logger = AppLogger.CreateLogger(MethodInfo.GetCurrentMethod()?.DeclaringType);
        private readonly string jsonFile;
        private IList<TransactionItem> transactionItems;

        public TransactionDao(string transactionFile)
        {
            jsonFile = transactionFile;
        }

        public void Add(TransactionItem[] transactionItems)
        {
            this.transactionItems = Load();
            foreach (var transactionItem in transactionItems)
            {
                this.transactionItems.Add(transactionItem);
            }

            Save();
        }

        public void Remove(TransactionItem transactionItem)
        {
            transactionItems = Load();
            transactionItems.Remove(transactionItem);
            Save();
        }

        /// <summary>
        /// The list is loaded from the file on first read and then cached; Add and Remove replace
        /// the cached list with the one they saved.
        /// </summary>
        public IList<TransactionItem> TransactionItems => transactionItems ?? (transactionItems = Load());

        private void Save()
        {
            transactionItems.ToJsonFile(jsonFile);
        }

        private IList<TransactionItem> Load()
        {
            if (File.Exists(jsonFile))
            {
                try
                {
                    // A missing file or a null result gives an empty list. A parse error is logged
                    // and rethrown, so Add, Remove and the rollback fail instead of overwriting
                    // the file.
                    return jsonFile.FromJsonFile<IList<TransactionItem>>() ?? new List<TransactionItem>();
                }
                catch (Exception e)
                {
                    logger.LogError(e, "Can't parse file to TransactionItem");
                    throw;
                }
            }

            return new List<TransactionItem>();
        }
    }
}
