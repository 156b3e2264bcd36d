// Stand-in for the maker's PELDEBEX.Utils.Common library, which can't be had:
// console logging, timing of a block, and removal of empty folders.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace PELDEBEX.Utils.Common
{
    public static class AppLogger
    {
        private static readonly ILoggerFactory factory = LoggerFactory.Create(builder => builder.AddConsole().SetMinimumLevel(LogLevel.Debug));

        public static ILogger CreateLogger(Type type)
        {
            return factory.CreateLogger(type);
        }
    }

    public sealed class MeasureExecutionTime : IDisposable
    {
        private static readonly ILogger logger = AppLogger.CreateLogger(typeof(MeasureExecutionTime));
        private readonly string name;
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();

        public MeasureExecutionTime(string name)
        {
            this.name = name;
        }

        public void Dispose()
        {
            logger.LogDebug("{name} took {milliseconds} ms", name, stopwatch.ElapsedMilliseconds);
        }
    }

    public class PowerDirectory
    {
        // Removes at most maxCount empty folders below path, deepest first, never path itself.
        public void CleanEmptyDirectories(string path, int maxCount)
        {
            var removed = 0;
            foreach (var directory in Directory.GetDirectories(path, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
            {
                if (removed == maxCount)
                {
                    return;
                }

                if (!Directory.EnumerateFileSystemEntries(directory).Any())
                {
                    Directory.Delete(directory);
                    removed++;
                }
            }
        }
    }
}
