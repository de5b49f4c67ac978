/*
 * Checks and reformats phone numbers against the format lists held by a PhoneNumberProvider.
 * Validation tests raw input against the normalization formats. Display and system conversion
 * strip every non-digit first, then apply the Transform of the first format whose Accept passes.
 * Display falls back to the input unchanged, while system conversion throws when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Elratix.SolvaFen.ProvisioningGateway.Models;
using Elratix.SolvaFen.ProvisioningGateway.Resources;
using Elratix.APSCommon.WebApi;

namespace Elratix.SolvaFen.ProvisioningGateway.BusinessLogic {

    internal static class YYYPhoneNumberFormat {
        private static readonly Regex NotDigitPattern = new Regex ("[^\\d]");

        public static void ValidateNumbers (PhoneNumberProvider provider, params string[] numbers)
        {
            // An empty normalization list turns validation off, so every number passes.
            if (provider.NormalizationPhoneNumberFormats.Length > 0) {
                // Starts from all inputs and removes each accepted one, leaving only rejected
                // numbers.
                List<string> invalidPhoneNumbers = new List<string> (numbers);

                foreach (var number in numbers) {
                    if (provider.NormalizationPhoneNumberFormats.Any (format => format.Accept (number))) {
                        invalidPhoneNumbers.Remove (number);
                    }
                }

                if (invalidPhoneNumbers.Count > 0) {
                    // Rejected numbers are quoted and comma-joined, so "abc" and "12" give 'abc',
                    // '12'.
                    throw new ParametrizedException (LocalizableMessages.PhoneNumberInvalidFormat, new Dictionary<string, string> () {
                        { "phoneNumbers", "'" + string.Join ("', '", invalidPhoneNumbers) + "'" }
                    });
                }
            }
        }

        public static string GetDisplayNumber (PhoneNumberProvider provider, string number)
        {
            if (string.IsNullOrEmpty (number)) {
                return "";
            }

            if (provider.DisplayPhoneNumberFormats.Length > 0) {
                // For example, "+1 (555) 010" becomes "1555010" before matching.
                string normalPhoneNumber = NotDigitPattern.Replace (number, "");
                // Returns on the first accepting format, so list order decides which format wins.
                foreach (var format in provider.DisplayPhoneNumberFormats.Where (format => format.Accept (normalPhoneNumber))) {
                    return format.Transform (normalPhoneNumber);
                }
            }

            return number;
        }

        public static string GetSystemNumber (PhoneNumberProvider provider, string number)
        {
            if (string.IsNullOrEmpty (number)) {
                // Empty input gives null here, unlike the empty string from GetDisplayNumber.
                return null;
            }

            if (provider.SystemPhoneNumberFormats.Length > 0) {
                string normalPhoneNumber = NotDigitPattern.Replace (number, "");
                foreach (var format in provider.SystemPhoneNumberFormats.Where (format => format.Accept (normalPhoneNumber))) {
                    return format.Transform (normalPhoneNumber);
                }
            }

            // Reached when the system list is empty or no format accepts the digits.
            throw new ArgumentException ("Invalid number format: " + number, "number");
        }
    }
}
