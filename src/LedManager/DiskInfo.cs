using System;

namespace LedManager
{
    /// <summary>
    /// One bay's disk as LedController.DiskInfo lists it; carried over the pipe and bound by the
    /// hardware panel.
    /// </summary>
    public class DiskInfo
    {
        public int DiskPosition { get; set; }
        public string DiskName { get; set; }
        public double Size { get; set; }
        public string Serial { get; set; }
        public bool SmartStatus { get; set; }
        public string SmartDetails { get; set; }
        public int SmartTemp { get; set; }
    }
}
