/*
 * Supplies the email-side SQL for ItemDao: binaries rows that no icontant content and no
 * ictattachment attachment refers to are the candidates. The deletes clear rows tied to those ids
 * before removing the binaries rows themselves.
 */
namespace PELDEBEX.ServerCluster.Personal.ShrinkTools.ItemDao
{
    public class EmailDao : ItemDao
    {
        protected override string GetShrinkingBinaryFileIdsQueries =>
                @"select bf.id, bf.DepotId, bf.ObjectPath
                  from binaries bf
                  left join icontant ict on bf.id = ict.ContentId
                  left join ictattachment atch on bf.id = atch.AttachmentId
                  where ict.ContentId is null and atch.AttachmentId is null";

        /// <summary>
        /// The first delete finds its icontant rows through ictattachment, so it must run before
        /// the attachment rows are deleted. BinarySizeId is reset to 0 rather than deleting the
        /// icontant row.
        /// </summary>
        protected override string[] ShrinkDatabaseQueries => new[]
                                                             {
                                                                     @"delete from icontant where contentId in
                                                                      (select ictId from ictattachment where AttachmentId in {0})",
                                                                     @"delete from ictattachment where AttachmentId in {0}",
                                                                     @"update icontant set BinarySizeId = 0 where BinarySizeId in {0}",
                                                                     @"delete from binaries where id in {0}"
                                                             };
    }
}
