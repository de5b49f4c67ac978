namespace Elratix.SolvaFen.ProvisioningGateway.Models
{
    using Newtonsoft.Json;

    /// <summary>
    /// DnsRecord class
    /// </summary>
    public class DnsCnameRecord : DnsRecord
    {
        /// <summary>
        /// Leaves APS, TTL and RRState at their defaults, with TTL 0 and APS null.
        /// </summary>
        public DnsCnameRecord() { }

        /// <summary>
        /// The base constructor applies TTL 3600 and state "active". It stamps APS with the CNAME
        /// type because ApsType is virtual.
        /// </summary>
        public DnsCnameRecord(string source, string cname)
            : base(source)
        {
            this.Cname = cname;
        }

        /// <summary>
        /// Gets the aps type.
        /// </summary>
        [JsonIgnore]
        public override string ApsType
        {
            // The base constructor writes this value into APS.Type, so it must stay a constant
            // that does not depend on subclass fields.
            get { return "http://aps-standard.org/types/dns/record/cname/1.0"; }
        }

        [JsonProperty("cname")]
        public string Cname { get; set; }

        /// <summary>
        /// Returns string representation of the <see cref="DnsCnameRecord" /> class.
        /// </summary>
        /// <returns>String representation of the class</returns>
        public override string ToString()
        {
            return string.Format("DnsRecord: [{0}; cname:{1}] ", base.ToString(), this.Cname);
        }


    }
}
