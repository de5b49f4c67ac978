/*
 * Pairs a subscription id with an array of ExtensionRange values.
 */
using Elratix.SolvaFen.ProvisioningGateway.Models;


namespace Elratix.SolvaFen.ProvisioningGateway.Controllers
{
      public class SetExtensionRangesRequest
      {
            public int subscriptionId;
            public ExtensionRange[] ranges;
      }
}
