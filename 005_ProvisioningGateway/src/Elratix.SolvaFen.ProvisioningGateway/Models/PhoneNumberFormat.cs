/*
 * Pairs a named regular expression with a replacement pattern, both read from JSON. Accept tests
 * whether the regex matches anywhere in a number unless the regex is anchored, and Transform
 * rewrites every match using the pattern, whose $1-style groups refer to the regex captures.
 */
using Newtonsoft.Json;
using System.Text.RegularExpressions;

namespace Elratix.SolvaFen.ProvisioningGateway.Models
{
    public class PhoneNumberFormat
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("regex")]
        public string Regex { get; set; }

        [JsonProperty("pattern")]
        public string Pattern { get; set; }

        public bool Accept(string phoneNumber)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(phoneNumber, Regex);
        }

        public string Transform(string phoneNumber)
        {
            return System.Text.RegularExpressions.Regex.Replace(phoneNumber, Regex, Pattern);
        }
    }
}
