/*
 * Starts the manager on the depot service, then sleeps forever because Start returns while work
 * continues.
 */
using System.Threading;
using PELDEBEX.ServerCluster.Depot;

namespace PELDEBEX.ServerCluster.Personal.ShrinkTools
{
    public static class Program
    {
        public static void Main()
        {
            new ShrinkToolsManager(new DepotService()).Start();
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
