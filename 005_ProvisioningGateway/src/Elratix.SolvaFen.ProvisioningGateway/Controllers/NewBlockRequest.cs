/*
 * Request body naming a new block, its type and its subscription.
 */
namespace Elratix.SolvaFen.ProvisioningGateway.Controllers
{
      public class NewBlockRequest
      {
            public string blockName;
            public string blockType;
            public int subscriptionId;
      }
}
