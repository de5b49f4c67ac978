/*
 * Request body naming a block and a list of numbers for it.
 */
namespace Elratix.SolvaFen.ProvisioningGateway.Controllers
{
      public class AddNumbersListRequest
      {
            public string blockId;
            public string[] numbers;
      }
}
