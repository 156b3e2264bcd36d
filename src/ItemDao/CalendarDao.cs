/*
 * Supplies the calendar-side SQL for the shared shrink flow in ItemDao. One query finds binaries
 * rows that neither a ctndocument row nor an icalendar row points at. A list of delete statements
 * removes those rows together with container rows left without content. ItemDao runs the select to
 * get the candidates, then formats each delete with batches of their ids and runs the deletes in
 * the order listed.
 */
namespace PELDEBEX.ServerCluster.Personal.ShrinkTools.ItemDao
{
    public class CalendarDao : ItemDao
    {
        /// <summary>
        /// The left joins leave every joined column null only when no ctndocument or icalendar row
        /// refers to the binary's id, so the four null checks together keep just the unreferenced
        /// rows. Columns come back in the order id, DepotId, ObjectPath, which is how they are
        /// loaded into ShrinkBinaryFile.
        /// </summary>
        protected override string GetShrinkingBinaryFileIdsQueries =>
                @"select bf.id, bf.DepotId, bf.ObjectPath
                  from binaries bf
                  left join ctndocument cd on bf.id in (cd.ContentId, cd.ContentAttachmentId)
                  left join icalendar ic on bf.id in (ic.OutlookDataFileId, ic.AppointmentSizeId)
                  where cd.ContentId is null and
                        ic.OutlookDataFileId is null and
                        cd.ContentAttachmentId is null and
                        ic.AppointmentSizeId is null";

        /// <summary>
        /// Only the binaries delete has the {0} placeholder that receives a batch of ids;
        /// string.Format leaves the other statements unchanged, so each of them runs once per batch
        /// with the same text. The ctntmap and ctncontat deletes come before the ctndocument delete
        /// because their subqueries take container ids from ctndocument rows without content. The
        /// ctnentity delete looks up entities whose EntityCtnId has no matching ctndocument row.
        /// </summary>
        protected override string[] ShrinkDatabaseQueries => new[]
                                                              {
                                                                      @"delete from ctntmap
                                                                        where CtnId in
                                                                        (select cd.ctnid
                                                                         from ctndocument cd
                                                                         where cd.ContentId is null and cd.ContentAttachmentId is null)",
                                                                      @"delete from ctncontat
                                                                        where CtnId in
                                                                        (select cd.ctnid
                                                                         from ctndocument cd
                                                                         where cd.ContentId is null and cd.ContentAttachmentId is null)",
                                                                      @"delete from binaries where id in {0}",
                                                                      @"delete from ctnentity
                                                                        where EntityCtnId in
                                                                        (select ctn.id
                                                                         from ctnentity ctn
                                                                         left join ctndocument cd on ctn.EntityCtnId = cd.CtnId
                                                                         where cd.CtnId is null)",
                                                                      @"delete from ctndocument
                                                                        where CtnId in
                                                                        (select cd.ctnid
                                                                         from ctndocument cd
                                                                         where cd.ContentId is null and cd.ContentAttachmentId is null)"
                                                              };
    }
}
