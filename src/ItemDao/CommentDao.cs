/*
 * Supplies the comment-side SQL for ItemDao: it picks dataflownode rows that have no
 * integrityposts row of the listed types, and deletes binaries rows with those ids in batches.
 */
namespace PELDEBEX.ServerCluster.Personal.ShrinkTools.ItemDao
{
    public class CommentDao : ItemDao
    {
        protected override string GetShrinkingBinaryFileIdsQueries =>
                @"select dfo.ID, dfo.DepotId, dfo.ObjectPath
                  from dataflownode dfo
                  left join integrityposts ip on dfo.Id = ip.DataFlowNodeId
                  and ip.Type in (0, 1, 2, 3, 4, 8)
                        where ip.DataFlowNodeId is null";

        protected override string[] ShrinkDatabaseQueries => new[] {@"delete from binaries where id in {0}"};
    }
}
