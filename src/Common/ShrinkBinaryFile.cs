/*
 * Plain settable record: an id, a depot id and an object path.
 */
using System;

namespace PELDEBEX.ServerCluster.Common
{
    public class ShrinkBinaryFile
    {
        public Guid Id { get; set; }

        public Guid DepotId { get; set; }

        public string ObjectPath { get; set; }
    }
}
