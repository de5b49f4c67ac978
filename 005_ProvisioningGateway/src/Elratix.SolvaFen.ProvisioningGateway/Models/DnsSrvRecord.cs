/*
 * Models a DNS SRV record for APS as a DnsRecord subtype with priority, weight, port and target
 * fields serialized by Json.NET. The target host is always stored with a single trailing dot.
 */
namespace Elratix.SolvaFen.ProvisioningGateway.Models
{
    using Newtonsoft.Json;

    /// <summary>
    /// DnsRecord class
    /// </summary>
    public class DnsSrvRecord : DnsRecord
    {
        private string _target;

        /// <summary>
        /// Leaves every field unset: APS stays null and TTL is 0.
        /// </summary>
        public DnsSrvRecord() { }

        /// <summary>
        /// base(source) runs first and sets TTL 3600 and RRState "active". Because ApsType is
        /// virtual, the base constructor's call dispatches to this class's override, so APS.Type
        /// gets the SRV type.
        /// </summary>
        public DnsSrvRecord(string source, int priority, int weight, int port, string target)
            : base(source)
        {
            this.Priority = priority;
            this.Weight = weight;
            this.Port = port;
            this.Target = target;
        }

        /// <summary>
        /// Gets the aps type.
        /// </summary>
        [JsonIgnore]
        public override string ApsType
        {
            get { return "http://aps-standard.org/types/dns/record/srv/1.0"; }
        }

        [JsonProperty("priority")]
        public int Priority { get; set; }

        [JsonProperty("weight")]
        public int Weight { get; set; }

        [JsonProperty("port")]
        public int Port { get; set; }

        [JsonProperty("target")]
        public string Target
        {
            get
            {
                return _target;
            }
            set
            {
                // Collapses any trailing dots to exactly one. For example, "host.local" and
                // "host.local.." both become "host.local.", and null stays null.
                _target = value == null ? null : value.TrimEnd('.') + ".";
            }
        }

        /// <summary>
        /// Returns string representation of the <see cref="DnsSrvRecord" /> class.
        /// </summary>
        /// <returns>String representation of the class</returns>
        public override string ToString()
        {
            return string.Format(
                "DnsRecord: [{0}; priority: {1}; weight: {2}; port: {3}; target: {4};] ",
                base.ToString(),
                this.Priority,
                this.Weight,
                this.Port,
                this.Target);
        }
    }
}
