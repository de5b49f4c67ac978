/*
 * Request body naming a block and the two ends of a number range.
 */
namespace Elratix.SolvaFen.ProvisioningGateway.Controllers
{
      public class AddNumbersRangeRequest
      {
            public string blockId;
            public string fromNumber;
            public string toNumber;
      }
}
