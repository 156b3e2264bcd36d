/*
 * Drives the periodic shrink on a background thread. Each cycle runs the per-kind ShrinkToolsBiz
 * instances for email, calendar and comment data, then removes empty directories under each
 * depot's primary path and sleeps for the configured number of hours. The per-kind tools share the
 * depot service, but each keeps its own journal file.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using PELDEBEX.ServerCluster.Depot;
using PELDEBEX.ServerCluster.Personal.ShrinkTools.ItemDao;
using PELDEBEX.ServerCluster.Personal.ShrinkTools.TransactionDao;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Personal.ShrinkTools
{
    public class ShrinkToolsManager : IShrinkTools
    {
        private static readonly ILogger logger = AppLogger.CreateLogger(MethodInfo.GetCurrentMethod()?.DeclaringType);
        private readonly IDepotService depotService;
        private readonly int intervalInHours;
        private readonly IShrinkTools[] shrinkTools;

        public ShrinkToolsManager(IDepotService depotService)
        {
            this.depotService = depotService;
            try
            {
                // A missing or non-numeric IntervalInHours setting makes int.Parse throw, and the
                // interval then falls back to 1 hour.
                intervalInHours = int.Parse(ConfigurationManager.AppSettings["IntervalInHours"]);
            }
            catch (Exception e)
            {
                logger.LogError(e, "Error reading interval in hours, use default interval hour");
                intervalInHours = 1;
            }

            // The array has five slots but only three are filled; the remaining null slots are
            // skipped by tool?.Shrink().
            shrinkTools = new IShrinkTools[5];

            shrinkTools[0] = new ShrinkToolsBiz(new EmailDao(), new TransactionDao.TransactionDao("ShrinkTools.Email.Json"), depotService);
            shrinkTools[1] = new ShrinkToolsBiz(new CalendarDao(), new TransactionDao.TransactionDao("ShrinkTools.Calendar.Json"), depotService);
            shrinkTools[2] = new ShrinkToolsBiz(new CommentDao(), new TransactionDao.TransactionDao("ShrinkTools.Comment.Json"), depotService);
        }

        public void Shrink()
        {
            while (true)
            {
                try
                {
                    logger.LogDebug("ShrinkTools running");
                    var stopwatch = Stopwatch.StartNew();

                    foreach (var tool in shrinkTools)
                    {
                        // Each tool has its own try block, so one failing kind does not stop the
                        // others or the directory cleanup.
                        try
                        {
                            tool?.Shrink();
                        }
                        catch (Exception e)
                        {
                            logger.LogError(e, "Shrink tools error");
                        }
                    }

                    foreach (var depotPath in GetDepotPaths())
                    {
                        using (new MeasureExecutionTime("Remove empty depot directory " + depotPath))
                        {
                            var powerDirectory = new PowerDirectory();
                            powerDirectory.CleanEmptyDirectories(depotPath, 400);
                        }
                    }

                    stopwatch.Stop();
                    logger.LogDebug("ShrinkTools completed, time used in ms {stopwatchElapsedMilliseconds}", stopwatch.ElapsedMilliseconds);

                    // Hours are turned into milliseconds in int arithmetic: 1 hour gives 1 * 1000
                    // * 60 * 60 = 3,600,000 ms, and values up to 596 hours fit in an int.
                    Thread.Sleep(intervalInHours * 1000 * 60 * 60);
                }
                catch (ThreadAbortException e)
                {
                    logger.LogWarning(e, "Stopping email ShrinkTools manager");
                    // ResetAbort cancels the abort, so the method can leave the loop through break
                    // and return normally.
                    Thread.ResetAbort();
                    break;
                }
                catch (Exception e)
                {
                    logger.LogError(e, "Email ShrinkTools manager error");
                    // Other errors are logged, and the loop waits a full interval before trying
                    // again.
                    Thread.Sleep(intervalInHours * 1000 * 60 * 60);
                }
            }
        }

        public void Start()
        {
            // A background thread does not keep the process alive once the foreground threads end.
            new Thread(Shrink) { IsBackground = true }.Start();
        }

        private IEnumerable<string> GetDepotPaths()
        {
            var depotList = depotService.ListDepots();
            return depotList.Select(depot => depot.PrimaryPath).ToList();
        }
    }
}
