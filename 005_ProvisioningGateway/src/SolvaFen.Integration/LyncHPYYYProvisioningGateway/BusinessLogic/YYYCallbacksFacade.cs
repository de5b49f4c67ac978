using Elratix.SolvaFen.ProvisioningGateway.BusinessLogic.Exceptions;
using Elratix.APSCommon.WebApi;
using Elratix.APSCommon.WebApi.ApsApi;
using Elratix.APSCommon.WebApi.Models;
using Elratix.SolvaFen.ProvisioningGateway.Models;
using System;
using System.Linq;
using System.Net;

namespace Elratix.SolvaFen.ProvisioningGateway.BusinessLogic
{
   /**
    * Class for processing events from business logic provider (YYY)
    */
   public class YYYCallbacksFacade
   {
      private readonly FileCertificatesStore _certificatesStore;


      public YYYCallbacksFacade(FileCertificatesStore certificatesStore)
      {
         _certificatesStore = certificatesStore;
      }

      /// <summary>
      /// Converts business logic (YYY) phone number to the APS'ish phone numner
      /// </summary>
      private Models.PhoneNumber ToApsPhoneNumber(Models.PhoneNumberProvider provider, string blockGuid, string phoneNumber)
      {
         return new Models.PhoneNumber()
         {
            Number = phoneNumber,
            DisplayNumber = YYYPhoneNumberFormat.GetDisplayNumber(provider, phoneNumber),
            SystemNumber = YYYPhoneNumberFormat.GetSystemNumber(provider, phoneNumber),
            BlockId = blockGuid,
            Block = new APSRelation()
            {
               APS = new APSRelationStruct()
               {
                  Id = blockGuid
               }
            }
         };
      }


      /// <summary>
      /// Creates the APS number resource container for block
      /// </summary>
      private ApsApplicationResourcesContainer GetPhoneNumbersContainer(ApsApiContext apsContext, string blockGuid)
      {
         ApsApiContext context = apsContext.GetResourceContext(blockGuid);
         var controllerService = new ApsControllerService(context);
         var container = controllerService.GetApplicationResources("phoneNumbers");
         return container;
      }


      private void ValidateString(string value, string msg)
      {
         if (String.IsNullOrWhiteSpace(value))
         {
            throw new YYYRequestValidationException(msg + " isn't specified or contains only whitespaces");
         }
      }


      private Models.PhoneNumberBlock GetPhoneNumberBlock(ApsApiContext apsContext, string blockGuid)
      {
         try
         {
            var apsController = new ApsControllerService(apsContext.ApplicationContext);
            return apsController.Resources[blockGuid].Get<Models.PhoneNumberBlock>();
         }
         catch (ApplicationException ae)
         {
            LogHelper.LogFinish("YYYCallbacksFacade.GetPhoneNumberBlock", ae);
            throw new YYYRequestValidationException(String.Format("Can't find block with ID={0}", blockGuid));
         }
         catch (ApsException ae)
         {
            if (ae.Code == HttpStatusCode.NotFound)
            {
               throw new YYYRequestValidationException(String.Format("Can't find block with ID={0}", blockGuid));
            }
            throw;
         }
      }



      private static Models.PhoneNumberProvider GetPhoneNumberProvider(ApsApiContext context, string blockTypeId)
      {
         var controllerService = new ApsControllerService(context.ApplicationContext);
         var blockType = controllerService.Resources[blockTypeId].Get<Models.PhoneNumberBlockType>();
         var provider = controllerService.Resources[blockType.Provider.APS.Id].Get<Models.PhoneNumberProvider>();
         return provider;
      }


   }
}
