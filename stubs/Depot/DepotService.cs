// Stand-in for the PELDEBEX cluster's depot service, which can't be had:
// it reads the depots from the depots table (Id, PrimaryPath) of the "Default" database.
using System;
using System.Collections.Generic;
using PELDEBEX.ServerCluster.Database;

namespace PELDEBEX.ServerCluster.Depot
{
    public interface IDepotService
    {
        IList<Depot> ListDepots();
    }

    public class Depot
    {
        public Guid Id { get; set; }

        public string PrimaryPath { get; set; }
    }

    public class DepotService : IDepotService
    {
        public IList<Depot> ListDepots()
        {
            using (var access = Access.NewAccess("Default"))
            {
                return access.LoadAll<Depot>("select Id, PrimaryPath from depots", null, 120);
            }
        }
    }
}
