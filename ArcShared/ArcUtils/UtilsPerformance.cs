using System;
using System.Diagnostics;
using System.Globalization;

namespace ArcShared.ArcUtils
{
    public static class UtilsPerformance
    {
        /// <summary>
        /// One line on this process: average CPU use since start, working set, managed heap,
        /// threads and handles, e.g. "CPU 1.2%, memory 85.3 MB (managed 20.1 MB), threads 42,
        /// handles 610".
        /// </summary>
        public static string GetAppPerformance()
        {
            using (var process = Process.GetCurrentProcess())
            {
                process.Refresh();
                var running = DateTime.Now - process.StartTime;
                var cpu = running.TotalMilliseconds <= 0 ? 0.0
                    : process.TotalProcessorTime.TotalMilliseconds / (running.TotalMilliseconds * Environment.ProcessorCount) * 100.0;
                const double mb = 1024.0 * 1024.0;
                return string.Format(CultureInfo.InvariantCulture,
                    "CPU {0:0.0}%, memory {1:0.0} MB (managed {2:0.0} MB), threads {3}, handles {4}",
                    cpu, process.WorkingSet64 / mb, GC.GetTotalMemory(false) / mb,
                    process.Threads.Count, process.HandleCount);
            }
        }
    }
}
