/*
 * Runs one shrink pass for a single item kind and uses a JSON journal so that file deletion can be
 * finished after an interruption. Shrink first replays any journal entries left by an earlier
 * pass. It then loads the unreferenced binaries and records each one in the journal as an id plus
 * its full depot path. Next it deletes their database rows and finally the files, dropping an
 * entry from the journal only once its file is gone. Entries that fail stay in the journal and are
 * retried by the replay at the start of the next pass.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Depot;
using PELDEBEX.ServerCluster.Personal.ShrinkTools.ItemDao;
using PELDEBEX.ServerCluster.Personal.ShrinkTools.TransactionDao;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Personal.ShrinkTools
{
    public class ShrinkToolsBiz : IShrinkTools
    {
        private static readonly ILogger logger = AppLogger.CreateLogger(MethodInfo.GetCurrentMethod()?.DeclaringType);
        private readonly IDepotService depotService;
        private readonly IItemDao itemDao;

        private readonly ITransactionDao transactionDao;

        public ShrinkToolsBiz(IItemDao itemDao, ITransactionDao transactionDao, IDepotService depotService)

        {
            this.itemDao = itemDao;
            this.transactionDao = transactionDao;
            this.depotService = depotService;
        }

        public void Shrink()
        {
            // This has to run before new candidates are loaded, so that leftovers from an
            // interrupted pass are finished first.
            DoRollbackTransaction();

            IList<ShrinkBinaryFile> binaryFiles;
            using (new MeasureExecutionTime("Load shrinking binaries"))
            {
                binaryFiles = itemDao.GetShrinkingBinaryFileIds();
            }

            var binaryFilesToDeleteDatabaseRecords = GetBinaryFileIds(binaryFiles);
            var transactionItems = GetTransactionItemsFromBinaryFiles(binaryFiles);

            // The journal is written before any rows or files are removed, so a failure after this
            // point still leaves enough to redo the work on the next pass.
            transactionDao.Add(transactionItems);

            using (new MeasureExecutionTime("Delete shrinking binaries database record"))
            {
                itemDao.DeleteDatabaseRecord(binaryFilesToDeleteDatabaseRecords);
            }

            using (new MeasureExecutionTime("Delete shrinking binaries files"))
            {
                DoDeleteBinaryFiles(transactionItems);
            }
        }

        private TransactionItem[] GetTransactionItemsFromBinaryFiles(ICollection<ShrinkBinaryFile> binaryFiles)
        {
            var transactionItems = new TransactionItem[binaryFiles.Count];
            var index = 0;
            foreach (var binaryFile in binaryFiles)
            {
                // If the depot is not found, GetDepotPath returns an empty string and Path.Combine
                // yields ObjectPath on its own. The TransactionItem setter lower-cases the result.
                transactionItems[index] = new TransactionItem
                                          {
                                                  BinaryFileId = binaryFile.Id,
                                                  FullPath = Path.Combine(GetDepotPath(binaryFile.DepotId), binaryFile.ObjectPath)
                                          };
                index++;
            }

            return transactionItems;
        }

        private static IList<Guid> GetBinaryFileIds(IEnumerable<ShrinkBinaryFile> binaryFiles)
        {
            return binaryFiles.Select(o => o.Id).ToList();
        }

        private static Guid[] GetBinaryFileIds(ICollection<TransactionItem> transactionItems)
        {
            var binaryFileIds = new Guid[transactionItems.Count];

            var index = 0;
            foreach (var item in transactionItems)
            {
                binaryFileIds[index++] = item.BinaryFileId;
            }

            return binaryFileIds;
        }

        private void DoDeleteBinaryFiles(IEnumerable<TransactionItem> transactionItems)
        {
            foreach (var transactionItem in transactionItems)
            {
                try
                {
                    if (File.Exists(transactionItem.FullPath))
                    {
                        // Clearing attributes such as read-only lets File.Delete remove the file.
                        File.SetAttributes(transactionItem.FullPath, FileAttributes.Normal);
                        File.Delete(transactionItem.FullPath);
                    }

                    // A file that is already missing still counts as done and leaves the journal.
                    // If anything in this block throws, the entry stays in the journal for a later
                    // retry and the loop moves on to the next item.
                    transactionDao.Remove(transactionItem);
                }
                catch (Exception e)
                {
                    logger.LogError(e, "Can't delete file {transcationItemFullPath}", transactionItem.FullPath);
                }
            }
        }

        private string GetDepotPath(Guid depotId)
        {
            // ListDepots is called again for every file, and the first depot with a matching id
            // wins.
            foreach (var depot in depotService.ListDepots())
            {
                if (depot.Id == depotId)
                {
                    return depot.PrimaryPath;
                }
            }

            logger.LogDebug("Can't found the specificed depot, id {0}", depotId);
            return string.Empty;
        }

        private void DoRollbackTransaction()
        {
            var transactionItems = transactionDao.TransactionItems;
            if (transactionItems.Count > 0)
            {
                using (new MeasureExecutionTime("Remove shrunken database records"))
                {
                    // Re-runs the database deletes for the journal ids; rows that are already gone
                    // simply match nothing.
                    var binaryFileIds = GetBinaryFileIds(transactionItems);
                    itemDao.DeleteDatabaseRecord(binaryFileIds);
                    // Remove reloads the journal into a fresh list before saving, so the list
                    // enumerated here is not changed underneath the loop.
                    DoDeleteBinaryFiles(transactionItems);
                }
            }
        }
    }
}
