namespace Elratix.SolvaFen.ProvisioningGateway.Models
{
    using Elratix.APSCommon.WebApi.Models;

    /// <summary>
    /// HostedDomain class
    /// </summary>
    public class HostedDomain : APSResource
    {
        /// <summary>
        /// APS type of a DNS zone. Unlike DnsRecord.ApsType this is a static field and not a
        /// virtual property.
        /// </summary>
        public static readonly string ApsType = "http://aps-standard.org/types/dns/zone/1.0";
        /// <summary>
        /// Gets or sets the DNS records attached to the domain.
        /// </summary>
        public APSRelation Records { get; set; }
    }
}
