/*
 * Creates and removes three Lync DNS records (two SRV and one CNAME) under a customer's hosted
 * domain in APS. Both operations find the hosted domain by name within the organization's resource
 * context and take its "records" relation. Each record is then looked up by APS type and source
 * before it is created or deleted. A static lock serializes these check-then-act sequences across
 * all instances in the process. All calls go through the non-transactional context taken in the
 * constructor.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Elratix.APSCommon.WebApi;
using Elratix.APSCommon.WebApi.ApsApi;
using Elratix.SolvaFen.ProvisioningGateway.Models;
using Elratix.SolvaFen.ProvisioningGateway.Resources;

namespace Elratix.SolvaFen.ProvisioningGateway.Tools
{
    internal class LyncSipDomainManager
    {
        /// <summary>
        /// Static, so one lock is shared by every manager instance; it only serializes work inside
        /// one process.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private const string ExternalSrvRecordSource = "_sip._tls";
        private const string FederationSrvRecordSource = "_sipfederationtls._tcp";
        private const string LyncdiscoverCnameRecordSource = "lyncdiscover";
        
        private readonly ApsApiContext _context;

        public LyncSipDomainManager(ApsApiContext context)
        {
            // Stores the non-transactional variant of the given context; every APS call below
            // derives from it.
            _context = context.NonTransactionalContext;
        }

        public ApsApiContext Context
        {
            get { return _context; }
        }

        public void ConfigureLyncDnsRecords(string organizationId, GlobalSettings global, string userDomain)
        {
            // Scoped to the organization's resource context. With throwIfNoHost set, a domain that
            // is not hosted raises DomainNotFound before any record is touched.
            var customerApsController = new ApsControllerService(Context.GetResourceContext(organizationId));
            ApsTypedResourceRelationContainer<DnsRecord> domainRecordsContainer = GetDomainRecordContainer(customerApsController,
                                                                                                           userDomain,
                                                                                                           throwIfNoHost: true);

            lock (SyncRoot)
            {
                // Existence is checked by type and source only. A record with this source but a
                // different port or target counts as present and is left unchanged.
                var externalSrvRecord = new DnsSrvRecord(ExternalSrvRecordSource, 40, 1, global.EdgePort, global.EdgeDomain);
                if (!IsExistDnsRecord(domainRecordsContainer, externalSrvRecord))
                {
                    domainRecordsContainer.Create(externalSrvRecord);
                }

                // The federation record always targets port 5061 on the edge domain, whatever the
                // settings hold.
                var federationSrvRecord = new DnsSrvRecord(FederationSrvRecordSource, 40, 1, 5061, global.EdgeDomain);
                if (!IsExistDnsRecord(domainRecordsContainer, federationSrvRecord))
                {
                    domainRecordsContainer.Create(federationSrvRecord);
                }

                // The trailing dot makes the target fully qualified: "ad.example.com" becomes
                // "ad.example.com.".
                var cnameRecord = new DnsCnameRecord(LyncdiscoverCnameRecordSource, global.AutodiscoverFqdn + ".");
                if (!IsExistDnsRecord(domainRecordsContainer, cnameRecord))
                {
                    domainRecordsContainer.Create(cnameRecord);
                }
            }
        }

        /// <summary>
        /// Unlike creation, removal returns quietly on an empty domain name, an unhosted domain, or
        /// a NotFound from APS. Other APS errors propagate.
        /// </summary>
        public void RemoveLyncDnsRecords(string organizationId, string userDomain)
        {
            if (string.IsNullOrEmpty(userDomain))
            {
                return;
            }

            var customerApsController = new ApsControllerService(Context.GetResourceContext(organizationId));
            ApsTypedResourceRelationContainer<DnsRecord> existDomainResourceContainer = GetDomainRecordContainer(customerApsController, userDomain);

            if (existDomainResourceContainer == null)
            {
                return;
            }

            try
            {
                lock (SyncRoot)
                {
                    // Probe records carry only a Source, so only the first existing record of that
                    // type and source is removed.
                    var externalSource = GetExistDnsRecord(existDomainResourceContainer, new DnsSrvRecord {Source = ExternalSrvRecordSource});
                    if (externalSource != null)
                    {
                        customerApsController.Resources[externalSource.APS.Id].Remove();
                    }

                    var federationSrv = GetExistDnsRecord(existDomainResourceContainer, new DnsSrvRecord {Source = FederationSrvRecordSource});
                    if (federationSrv != null)
                    {
                        customerApsController.Resources[federationSrv.APS.Id].Remove();
                    }

                    var lyncDiscoverCName = GetExistDnsRecord(existDomainResourceContainer, new DnsCnameRecord {Source = LyncdiscoverCnameRecordSource});
                    if (lyncDiscoverCName != null)
                    {
                        customerApsController.Resources[lyncDiscoverCName.APS.Id].Remove();
                    }
                }
            }
            catch (ApsException exception)
            {
                LogHelper.Debug(string.Format("Catch an Aps exception; Code: {0}; Message: {1}", exception.Code, exception.Error));
                // A NotFound is logged and treated as done. Any records not yet reached in this
                // pass stay in place.
                if (exception.Code == HttpStatusCode.NotFound)
                {
                    LogHelper.Info(string.Format("Records for domain '{0}' are not found.", userDomain));
                    return;
                }
                throw;
            }
        }

        /// <summary>
        /// Matches hosted domains by exact name and uses the first hit. If none is found, it
        /// returns null or throws, depending on throwIfNoHost.
        /// </summary>
        private ApsTypedResourceRelationContainer<DnsRecord> GetDomainRecordContainer(ApsControllerService apsController, string userDomain, bool throwIfNoHost = false)
        {
            ApsTypedResourcesContainer<HostedDomain> hostedDomainContainer = apsController.GetResources<HostedDomain>(HostedDomain.ApsType);
            IApsTypedResourcesContainer<HostedDomain> hostedDomainContainerFiltered = hostedDomainContainer.Filter(
                new ApsResourceFilter(
                    new[]
                        {
                            ApsResourceFilter.ByApsType(HostedDomain.ApsType),
                            ApsResourceFilter.ByValue("name", userDomain)
                        }));
            HostedDomain domainResource = hostedDomainContainerFiltered.List().FirstOrDefault();
            if (domainResource == null)
            {
                if (throwIfNoHost)
                {
                    throw new ParametrizedException(LocalizableMessages.DomainNotFound, new Dictionary<string, string> { { "domainName", userDomain } });
                }
                return null;
            }
            return hostedDomainContainer[domainResource.APS.Id].GetRelation<DnsRecord>("records");
        }

        private bool IsExistDnsRecord(IApsTypedResourcesContainer<DnsRecord> domainRecordsContainer, DnsRecord record)
        {
            return GetExistDnsRecord(domainRecordsContainer, record) != null;
        }

        /// <summary>
        /// Filters on APS type and source and returns the first match or null. Targets, ports,
        /// priorities and weights are not compared.
        /// </summary>
        private DnsRecord GetExistDnsRecord(IApsTypedResourcesContainer<DnsRecord> domainRecordsContainer, DnsRecord record)
        {
            IApsTypedResourcesContainer<DnsRecord> resourcesFiltered = domainRecordsContainer.Filter(
                new ApsResourceFilter(
                    new[]
                        {
                            ApsResourceFilter.ByApsType(record.ApsType),
                            ApsResourceFilter.ByValue("source", record.Source)
                        }));
            return resourcesFiltered.List().FirstOrDefault();
        }
    }
}
