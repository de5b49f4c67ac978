/*
 * Holds a federation setting that names the active list mode (allowed domains, blocked domains or
 * unknown) together with both domain lists, and cleans, validates and compares such settings.
 * RemoveDuplicates turns null lists into empty arrays and drops case-insensitive duplicates.
 * Validate requires the active list to be non-empty and every entry of either list to be a
 * well-formed domain. CheckOnChanges reports whether the mode or the active list differs from an
 * earlier setting; it calls Except on both sides' lists, which throws on a null list, so the lists
 * it compares must be non-null.
 */
using Elratix.APSCommon.WebApi;
using Elratix.Lync.Common.Interfaces;
using Elratix.SolvaFen.ProvisioningGateway.Resources;
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Elratix.SolvaFen.ProvisioningGateway.Models
{
    public class FederatedDomains : IFederatedDomains
    {
        // regular expression for the domain name,  example.com 
        private static readonly Regex DomainPattern = new Regex(@"^(?:(?!-)[-a-zA-Z0-9]{1,63}(?<!-)\.)+(?:[a-zA-Z]{2,})$", RegexOptions.Compiled);

        /// <summary>
        /// The converter reads a JSON null as Unknown; other values go through the string enum
        /// converter, which writes enum names rather than numbers.
        /// </summary>
        [JsonProperty("activeDomainList"), JsonConverter(typeof(FederatedDomainListConverter))]
        public FederatedDomainList ActiveDomainList { get; set; }

        [JsonProperty("allowedDomains")]
        public string[] AllowedDomains { get; set; }

        [JsonProperty("blockedDomains")]
        public string[] BlockedDomains { get; set; }

        /// <summary>
        /// The arrays are exposed as IList&lt;string&gt; through explicit interface members; an
        /// array seen this way has a fixed size, so Add or Remove on it throws
        /// NotSupportedException.
        /// </summary>
        IList<string> IFederatedDomains.AllowedDomains { get { return AllowedDomains; } }
        IList<string> IFederatedDomains.BlockedDomains { get { return BlockedDomains; } }

        /// <summary>
        /// Distinct keeps the first spelling it meets, so ["A.com", "a.com"] becomes ["A.com"];
        /// after this call neither list is null.
        /// </summary>
        public void RemoveDuplicates()
        {
            AllowedDomains = AllowedDomains == null
                ? new string[0]
                : AllowedDomains.Distinct(StringComparer.InvariantCultureIgnoreCase).ToArray();

            BlockedDomains = BlockedDomains == null
                ? new string[0]
                : BlockedDomains.Distinct(StringComparer.InvariantCultureIgnoreCase).ToArray();
        }

        public void Validate()
        {
            // The pattern needs one or more labels of 1 to 63 letters, digits or hyphens that
            // neither start nor end with a hyphen, each followed by a dot, then a final part of at
            // least two letters: "mail.example.com" passes, while "localhost" (no dot) and
            // "-a.com" fail.
            var isInvalidDomain = new Func<string, bool>(domain => string.IsNullOrWhiteSpace(domain) || domain.Length > 255 || !DomainPattern.IsMatch(domain));

            // Only the list that the mode makes active must be non-empty; Unknown requires neither
            // list.
            if (ActiveDomainList == FederatedDomainList.AllowDomains)
            {
                if (AllowedDomains == null || AllowedDomains.Length == 0)
                {
                    throw new ApplicationException(LocalizableMessages.FederatedDomainsNoAallowedDomains);
                }
            }

            if (ActiveDomainList == FederatedDomainList.BlockDomains)
            {
                if (BlockedDomains == null || BlockedDomains.Length == 0)
                {
                    throw new ApplicationException(LocalizableMessages.FederatedDomainsNoBlockedDomains);
                }
            }

            // Both lists are checked whatever the mode, and the error names every bad entry joined
            // by ", " rather than only the first.
            if (AllowedDomains != null)
            {
                var invalidAllowedDomains = AllowedDomains.Where(isInvalidDomain).ToArray();
                if (invalidAllowedDomains.Length > 0)
                {
                    throw new ParametrizedException(
                        LocalizableMessages.FederatedDomainsInvalidAllowedDomains,
                        new Dictionary<string, string>
                        {
                            {"invalidDomains", string.Join(", ", invalidAllowedDomains)}
                        });
                }
            }

            if (BlockedDomains != null)
            {
                var invalidBlockedDomains = BlockedDomains.Where(isInvalidDomain).ToArray();
                if (invalidBlockedDomains.Length > 0)
                {
                    throw new ParametrizedException(
                        LocalizableMessages.FederatedDomainsInvalidBlockedDomains,
                        new Dictionary<string, string>
                        {
                            {"invalidDomains", string.Join(", ", invalidBlockedDomains)}
                        });
                }
            }
        }

        /// <summary>
        /// The active list is compared as a case-insensitive set, so order and repeats are ignored:
        /// ["a.com", "b.com"] against ["B.com", "a.com"] gives false. A null original is compared
        /// with Default, Unknown mode with empty lists.
        /// </summary>
        public bool CheckOnChanges(FederatedDomains original)
        {
            if (original == null)
            {
                original = Default;
            }
            if (original.ActiveDomainList != ActiveDomainList)
            {
                return true;
            }
            switch (ActiveDomainList)
            {
                // In Unknown mode neither list is compared, so differing lists alone report no
                // change.
                case FederatedDomainList.Unknown:
                    return false;
                case FederatedDomainList.AllowDomains:
                    return
                        AllowedDomains.Except(original.AllowedDomains, StringComparer.InvariantCultureIgnoreCase).Any() ||
                        original.AllowedDomains.Except(AllowedDomains, StringComparer.InvariantCultureIgnoreCase).Any();
                case FederatedDomainList.BlockDomains:
                    return
                        BlockedDomains.Except(original.BlockedDomains, StringComparer.InvariantCultureIgnoreCase).Any() ||
                        original.BlockedDomains.Except(BlockedDomains, StringComparer.InvariantCultureIgnoreCase).Any();
                // Reached only by an enum value outside the three named ones.
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Each read builds a new instance, so a caller that changes the result does not change
        /// later defaults.
        /// </summary>
        internal static FederatedDomains Default
        {
            get
            {
                return new FederatedDomains
                {
                    ActiveDomainList = FederatedDomainList.Unknown,
                    AllowedDomains = new string[0],
                    BlockedDomains = new string[0]
                };
            }
        }
    }

    // when reading json file, a null value for the federated domains list is read as 'Unknown'.
    internal class FederatedDomainListConverter : StringEnumConverter
    {
        /// <summary>
        /// A null token becomes Unknown; every other token is parsed by the base string enum
        /// converter.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return FederatedDomainList.Unknown;
            }
            return base.ReadJson(reader, objectType, existingValue, serializer);
        }
    }
}
