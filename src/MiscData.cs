/*
 * Holds two plain property bags with no logic. MiscData carries descriptive string attributes of
 * an endpoint plus a nested Dp holding port, duplex and device identifiers.
 */
namespace Sellano.vMonitor
{
    public class MiscData
    {
        public string tags { get; set; }
        public string model { get; set; }
        public string location { get; set; }
        public string cucmDeviceName { get; set; }
        public string serialNumber { get; set; }
        public string otherAliases { get; set; }
        public string zoomRoomId { get; set; }
        public string price { get; set; }
        public string altName { get; set; }
        public string description { get; set; }
        public string dn { get; set; }
        public string tmsTag { get; set; }
        /// <summary>
        /// Stays null until it is assigned, so check it before reading portId, duplex or deviceId.
        /// </summary>
        public Dp dp { get; set; }
    }

    public class Dp
    {
        public string portId { get; set; }
        public string duplex { get; set; }
        public string deviceId { get; set; }
    }
}
