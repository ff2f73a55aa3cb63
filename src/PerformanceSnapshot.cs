/*
 * Holds the figures and text of one performance reading, along with per-process RAM figures. All
 * list properties start empty. Insights, OptimizePlan and OptimizeLog are get-only, so they can be
 * added to but not replaced, while Processes can be assigned a new list.
 */
using System.Collections.Generic;

namespace AtlasPerformanceWpf
{
    public class PerformanceSnapshot
    {
        public int CpuPercent { get; set; }
        public int RamPercent { get; set; }
        public int DiskFreePercent { get; set; }
        public int StartupCount { get; set; }
        public int UptimeHours { get; set; }
        /// <summary>
        /// The only size here held as long; the other megabyte figures are int.
        /// </summary>
        public long TempMb { get; set; }
        public int BrowserRamMb { get; set; }
        public int HighRamProcessCount { get; set; }
        public string MainCause { get; set; }
        public string MainReason { get; set; }
        public string SafeAction { get; set; }
        public string ScoreColor { get; set; }
        public List<ProcessInfo> Processes { get; set; } = new List<ProcessInfo>();
        public List<string> Insights { get; } = new List<string>();
        public List<string> OptimizePlan { get; } = new List<string>();
        public List<string> OptimizeLog { get; } = new List<string>();
    }

    /// <summary>
    /// Holds one process's name, id, RAM in megabytes and whether it counts as a browser.
    /// </summary>
    public class ProcessInfo
    {
        public string Name { get; set; }
        public int Id { get; set; }
        public int RamMb { get; set; }
        public bool IsBrowser { get; set; }
    }
}
