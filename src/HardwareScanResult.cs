/*
 * Holds the outcome of one hardware scan: a system passport, per-device entries, vendor driver
 * cards, five counters, the scan duration in milliseconds and a network-problem flag.
 */
namespace SyteTro
{
    using System.Collections.Generic;

    /// <summary>
    /// Aggregated high-performance in-memory hardware scan result for AURA DriverMaster Ultimate.
    /// </summary>
    public class HardwareScanResult
    {
        public SystemPassport Passport { get; set; }
        public List<DeviceEntry> Devices { get; set; }
        public List<VendorDriverCard> VendorCards { get; set; }
        
        public int ProblemCount { get; set; }
        public int UpdateReadyCount { get; set; }
        public int GenericCount { get; set; }
        public int HealthyCount { get; set; }
        public int DecodedUnknownCount { get; set; }
        
        public long ScanDurationMs { get; set; }
        public bool HasNetworkProblem { get; set; }

        /// <summary>
        /// Starts the passport and both lists as empty instances, so callers can add to Devices or
        /// VendorCards without null checks; all counters start at zero.
        /// </summary>
        public HardwareScanResult()
        {
            Passport = new SystemPassport();
            Devices = new List<DeviceEntry>();
            VendorCards = new List<VendorDriverCard>();
        }
    }
}
