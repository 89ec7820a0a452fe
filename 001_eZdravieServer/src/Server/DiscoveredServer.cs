using System;
using System.Collections.Generic;

namespace eZdravieServer
{
    /// <summary>
    /// Represents a discovered TalvatixMD Server instance found via mDNS or DNS-SD.
    /// </summary>
    public class DiscoveredServer
    {
        /// <summary>
        /// Instance name from mDNS announcement (e.g., "TalvatixMD Server (PC01)").
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// IP address of the discovered server.
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// TCP port where the server is listening.
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// Protocol (http or https).
        /// </summary>
        public string Protocol { get; set; }

        /// <summary>
        /// Full TXT records from the mDNS announcement.
        /// </summary>
        public IReadOnlyDictionary<string, string> TxtRecords { get; set; }
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Timestamp when this server was discovered.
        /// </summary>
        public DateTime DiscoveredAt { get; set; }

        /// <summary>
        /// Gets the full URL to connect to this server.
        /// </summary>
        public string Url => $"{Protocol}://{Address}:{Port}";

        public override string ToString()
        {
            return $"{Name} ({Url})";
        }
    }
}
