/*
 * Holds the shared database side of the shrink flow; each subclass supplies only a select query
 * and a list of delete statements. GetShrinkingBinaryFileIds loads the candidate files.
 * DeleteDatabaseRecord later turns their ids into quoted IN lists of up to 50 each and runs every
 * statement against every list inside one transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Personal.ShrinkTools.ItemDao
{
    public abstract class ItemDao : IItemDao
    {
        protected abstract string GetShrinkingBinaryFileIdsQueries { get; }
        protected abstract string[] ShrinkDatabaseQueries { get; }

        public virtual IList<ShrinkBinaryFile> GetShrinkingBinaryFileIds()
        {
            using (var daAccess = Access.NewAccess("Default"))
            {
                using (new MeasureExecutionTime("Load shrink binaries"))
                {
                    return daAccess.LoadAll<ShrinkBinaryFile>(GetShrinkingBinaryFileIdsQueries, null, 120);
                }
            }
        }

        public void DeleteDatabaseRecord(IList<Guid> binaryFileIds)
        {
            if (binaryFileIds == null || binaryFileIds.Count == 0)
            {
                // Null or empty input returns before any connection or transaction is opened.
                return;
            }

            var binaryIdGroup = SplitIntoBatches(binaryFileIds, 50);
            using (var daAccess = Access.NewAccess("Default"))
            {
                using (new MeasureExecutionTime("Delete database record"))
                {
                    // Statements form the outer loop, so statement k runs for all batches before
                    // statement k+1, which keeps the order each subclass relies on. Nothing is
                    // committed until every statement has run.
                    daAccess.BeginTransaction(IsolationLevel.RepeatableRead);
                    foreach (var query in ShrinkDatabaseQueries)
                    {
                        foreach (var whereInClause in binaryIdGroup)
                        {
                            daAccess.ExecuteCommand(string.Format(query, whereInClause));
                        }
                    }

                    daAccess.CommitTransaction();
                }
            }
        }

        internal static IList<string> SplitIntoBatches(IList<Guid> binaryFileIds, int groupCount)
        {
            if (binaryFileIds.Count == 0)
            {
                return new List<string>();
            }

            IList<string> groupIds = new List<string>();
            // Ceiling division: 120 ids with groupCount 50 give n = (120 + 49) / 50 = 3 batches,
            // covering indexes 0-49, 50-99 and 100-119. groupCount must be above zero.
            var n = (binaryFileIds.Count + groupCount - 1) / groupCount;
            for (var i = 0; i < n; i++)
            {
                groupIds.Add(BuildIdList(binaryFileIds, groupCount * i, groupCount * (i + 1)));
            }

            return groupIds;
        }

        internal static string BuildIdList(IList<Guid> binaryFileIds, int startIndex, int endIndex)
        {
            var sb = new StringBuilder();
            sb.Append("(");
            // On the last batch endIndex may pass the end of the list; the second bound stops the
            // loop at Count.
            for (var binaryFileIdIndex = startIndex; binaryFileIdIndex < endIndex && binaryFileIdIndex < binaryFileIds.Count; binaryFileIdIndex++)
            {
                sb.Append($"'{binaryFileIds[binaryFileIdIndex]}'");
                sb.Append(",");
            }

            // With at least one id, the trailing comma becomes the closing parenthesis, so two ids
            // give ('id1','id2'); an empty range gives ().
            if (sb.Length > 1)
            {
                sb.Replace(',', ')', sb.Length - 1, 1);
            }
            else
            {
                sb.Append(")");
            }

            return sb.ToString();
        }
    }
}
