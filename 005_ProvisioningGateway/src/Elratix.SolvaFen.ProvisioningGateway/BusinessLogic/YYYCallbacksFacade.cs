/*
 * Handles YYY callbacks that add phone numbers to an APS phone-number block. AddRangeOfNumbers
 * expands a from/to pair into a list and hands it to AddListOfNumbers. AddListOfNumbers validates
 * the input and resolves the APS context, taking it from the certificate store when none is given.
 * It then loads the block, its type and provider, checks number format, uniqueness and block
 * capacity, and only then creates each number in the block's phoneNumbers collection. Bad input
 * surfaces as YYYRequestValidationException.
 */
using Elratix.SolvaFen.ProvisioningGateway.BusinessLogic.Exceptions;
using Elratix.APSCommon.WebApi;
using Elratix.APSCommon.WebApi.ApsApi;
using Elratix.APSCommon.WebApi.Models;
using Elratix.SolvaFen.ProvisioningGateway.Models;
using System;
using System.Linq;
using Elratix.SolvaFen.ProvisioningGateway.Controllers;
using System.Net;

namespace Elratix.SolvaFen.ProvisioningGateway.BusinessLogic
{
   /**
    * Class for processing events from business logic provider (YYY)
    */
   public class YYYCallbacksFacade
   {
      /// <summary>
      /// Only used to find the APS context when a caller passes none.
      /// </summary>
      private readonly FileCertificatesStore _certificatesStore;


      public YYYCallbacksFacade(FileCertificatesStore certificatesStore)
      {
         _certificatesStore = certificatesStore;
      }

      /// <summary>
      /// Adds the numbers from fromNumber to toNumber (same length) to the block
      /// </summary>
      public void AddRangeOfNumbers(ApsApiContext apsContext, string blockGuid, string fromNumber, string toNumber)
      {
         ValidateString(fromNumber, "From number");
         ValidateString(toNumber, "To number");

         // The width comes from fromNumber without its '+', so leading zeros survive. Example:
         // "+0099" to "+0101" gives format "0000", first 99, last 101, three numbers "+0099",
         // "+0100", "+0101". A '+' on toNumber is ignored, and non-digit text makes Decimal.Parse
         // throw FormatException.
         var prefix = fromNumber.StartsWith("+") ? "+" : "";
         var format = new string('0', fromNumber.Length - prefix.Length);
         var first = Decimal.Parse(fromNumber.Substring(prefix.Length));
         var last = Decimal.Parse(toNumber.TrimStart('+'));

         // Math.Max turns a reversed range into zero numbers, which AddListOfNumbers then rejects
         // as an empty list.
         AddListOfNumbers(apsContext, blockGuid, Enumerable.Range(0, (int)Math.Max(last - first + 1, 0))
            .Select(i => prefix + (first + i).ToString(format)).ToArray());
      }

      /// <summary>
      /// Validates the numbers (formats, duplicates, block size) and creates them in the block
      /// </summary>
      public void AddListOfNumbers(ApsApiContext apsContext, string blockGuid, string[] numbers)
      {
         ValidateString(blockGuid, "Block ID");
         // Joining the entries rejects a null array, an empty array, or one whose entries are all
         // blank before the loop touches it.
         ValidateString(numbers == null ? null : String.Join("", numbers), "Numbers list");
         foreach (var number in numbers)
         {
            ValidateString(number, "Phone number");
            // A number whose first and last positions differ occurs more than once. For example,
            // in {"1","2","1"}, "1" sits at 0 and 2.
            if (Array.IndexOf(numbers, number) != Array.LastIndexOf(numbers, number))
            {
               throw new YYYRequestValidationException(String.Format("Phone number {0} is listed twice", number));
            }
         }

         // An explicit context wins; otherwise the instance is found through the block GUID as an
         // application resource.
         var context = apsContext ?? _certificatesStore.CreateApsContext(blockGuid, null);
         var block = GetPhoneNumberBlock(context, blockGuid);
         // The block's own type ID is used when set; otherwise the ID from its type relation.
         var provider = GetPhoneNumberProvider(context, block.BlockTypeId ?? block.BlockType.APS.Id);
         YYYPhoneNumberFormat.ValidateNumbers(provider, numbers);

         // All format, uniqueness and capacity checks run before the first Create, so a rejected
         // request creates no numbers.
         var phoneNumbers = numbers.Select(number => ToApsPhoneNumber(provider, blockGuid, number)).ToArray();
         PhoneNumbersController.ValidatePhoneNumbersUnique(context, phoneNumbers);
         PhoneNumberBlocksController.ValidateBlockSizeExceed(context, block, phoneNumbers);

         var container = GetPhoneNumbersContainer(context, blockGuid);
         foreach (var phoneNumber in phoneNumbers)
         {
            container.Create(phoneNumber);
         }
      }

      /// <summary>
      /// Converts business logic (YYY) phone number to the APS'ish phone numner
      /// </summary>
      private Models.PhoneNumber ToApsPhoneNumber(Models.PhoneNumberProvider provider, string blockGuid, string phoneNumber)
      {
         // The block GUID is set both as the plain BlockId and as the APS relation to the block.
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
         // Numbers are created in the block's resource context, so the phoneNumbers collection
         // belongs to that block.
         ApsApiContext context = apsContext.GetResourceContext(blockGuid);
         var controllerService = new ApsControllerService(context);
         return controllerService.GetApplicationResources("phoneNumbers");
      }


      private void ValidateString(string value, string msg)
      {
         if (String.IsNullOrWhiteSpace(value))
         {
            throw new YYYRequestValidationException(msg + " isn't specified or contains only whitespaces");
         }
      }


      /// <summary>
      /// Both an ApplicationException, which is also logged, and an APS 404 become the same
      /// validation error. Any other APS error is rethrown unchanged.
      /// </summary>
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



      /// <summary>
      /// Two lookups: the block type first, then the provider through the type's Provider relation.
      /// </summary>
      private static Models.PhoneNumberProvider GetPhoneNumberProvider(ApsApiContext context, string blockTypeId)
      {
         var controllerService = new ApsControllerService(context.ApplicationContext);
         var blockType = controllerService.Resources[blockTypeId].Get<Models.PhoneNumberBlockType>();
         return controllerService.Resources[blockType.Provider.APS.Id].Get<Models.PhoneNumberProvider>();
      }


   }
}
