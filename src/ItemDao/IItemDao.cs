/*
 * Declares a read returning ShrinkBinaryFile items and a database delete taking a Guid list.
 */
using System;
using System.Collections.Generic;
using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.ServerCluster.Personal.ShrinkTools.ItemDao
{
    public interface IItemDao
    {
        IList<ShrinkBinaryFile> GetShrinkingBinaryFileIds();

        void DeleteDatabaseRecord(IList<Guid> binaryFileIds);
    }
}
