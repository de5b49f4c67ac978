 /*
  * Signals that an incoming YYY request failed input validation; it carries only a message.
  */
 using System;

namespace Elratix.SolvaFen.ProvisioningGateway.BusinessLogic.Exceptions
{
   public class YYYRequestValidationException : Exception
   {
      public YYYRequestValidationException(string msg) : base(msg)
      {
      }
   }
}
