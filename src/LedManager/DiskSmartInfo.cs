/*
 * Holds SMART values as plain integer properties with no logic, grouped per attribute as a
 * threshold, current and worst triple.
 */
using System;

namespace LedManager
{
    /// <summary>
    /// One bay's SMART thresholds and current and worst values, as CreateDiskSmartInfo parses them
    /// from testsmart.exe. An attribute absent from the output stays 0.
    /// </summary>
    public class DiskSmartInfo
    {
        public int DiskPosition { get; set; }

        /// <summary>
        /// Nothing assigns a default, so an absent attribute and a genuine zero both read as 0.
        /// Callers cannot tell a zero threshold from a missing attribute.
        /// </summary>
        public int rawReadErrorRate_treshold { get; set; }
        public int rawReadErrorRate_current { get; set; }
        public int rawReadErrorRate_worst { get; set; }

        public int throughtput_perf_threshold { get; set; }
        public int throughtput_perf_current { get; set; }
        public int throughtput_perf_worst { get; set; }

        public int reallocErrorCount_threshold { get; set; }
        public int reallocErrorCount_current { get; set; }
        public int reallocErroCount_worst { get; set; }

        public int seekErrorRate_threshold { get; set; }
        public int seekErrorRate_current { get; set; }
        public int seekErrorRate_worst { get; set; }

        public int seekTimePerformance_threshold { get; set; }
        public int seekTimePerformance_current { get; set; }
        public int seekTimePerformance_worst { get; set; }

        public int spinRetryCount_threshold { get; set; }
        public int spinRetryCount_current { get; set; }
        public int spinRetryCount_worst { get; set; }

        public int ultraAtaCrcErrorRate_threshold { get; set; }
        public int ultraAtaCrcErrorRate_current { get; set; }
        public int ultraAtaCrcErrorRate_worst { get; set; }
    }
}
