namespace Elratix.SolvaFen.ProvisioningGateway.Models
{
    using Newtonsoft.Json;
    using Elratix.APSCommon.WebApi.Models;

    /// <summary>
    /// DnsRecord class
    /// </summary>
    public class DnsRecord : IAPSResource
    {
        /// <summary>
        /// Record state used when the caller does not pass one.
        /// </summary>
        private const string DefaultRRState = "active";

        /// <summary>
        /// Initializes a new instance of the <see cref="DnsRecord"/> class.
        /// </summary>
        public DnsRecord()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DnsRecord"/> class.
        /// </summary>
        public DnsRecord(string source, int ttl = 3600, string rrState = DefaultRRState)
        {
            // Passing only a source gives TTL 3600 and RRState "active".
            this.Source = source;
            this.TTL = ttl;
            this.RRState = rrState;
            // ApsType is virtual and is read during construction, so each subclass's constant ends
            // up in APS.Type. The parameterless constructor leaves APS null.
            this.APS = new APSResourceInfo { Type = this.ApsType };
        }

        /// <summary>
        /// Gets the aps type.
        /// </summary>
        [JsonIgnore]
        public virtual string ApsType
        {
            // ApsType is excluded from JSON, so the type travels only through the aps property.
            get { return "http://aps-standard.org/types/dns/record/1.0"; }
        }

        /// <summary>
        /// Gets or sets the aps.
        /// </summary>
        [JsonProperty("aps")]
        public APSResourceInfo APS { get; set; }

        /// <summary>
        /// Gets or sets the source.
        /// </summary>
        [JsonProperty("source")]
        public string Source { get; set; }

        /// <summary>
        /// Gets or sets the TTL.
        /// </summary>
        [JsonProperty("TTL")]
        public int TTL { get; set; }

        /// <summary>
        /// Gets or sets the RecordState.
        /// </summary>
        [JsonProperty("RRState")]
        public string RRState { get; set; }

        /// <summary>
        /// Gets or sets the zone.
        /// </summary>
        [JsonProperty("zone")]
        public APSRelation Zone { get; set; }

        /// <summary>
        /// Gets or sets the domain registration record identifier.
        /// This field must be used only to reference the DNS registration record.
        /// The DNS record cannot be updated via this field.
        /// </summary>
        [JsonProperty("recordId")]
        public int RecordId { get; set; }

        /// <summary>
        /// Returns string representation of the <see cref="DnsRecord" /> class.
        /// </summary>
        /// <returns>String representation of the class</returns>
        public override string ToString()
        {
            // base.ToString() is object.ToString and prints the runtime type name. RecordId is not
            // included.
            return string.Format(
                "DnsRecord: {0} [asp:{1}, domain: {2}; source: {3}; TTL: {4}; RRState: {5}] ",
                base.ToString(),
                this.APS,
                this.Zone,
                this.Source,
                this.TTL,
                this.RRState);
        }
    }
}
