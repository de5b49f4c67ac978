/*
 * Adapts a PhoneNumber to IPhoneNumber, deriving a digits-only form and a tel: line URI from its
 * Number; an absent or empty number gives a null normalized form and an empty URI.
 */
using System.Text.RegularExpressions;
using Elratix.Lync.Common.Interfaces;

namespace Elratix.SolvaFen.ProvisioningGateway.Models
{
    public class LyncPhoneNumber : IPhoneNumber
    {
        private const string PhoneNumberPattern = "tel:+{0}";
        private readonly PhoneNumber _phoneNumber;
        static readonly Regex NotDigitPattern = new Regex(@"[^\d]");

        public LyncPhoneNumber(PhoneNumber phoneNumber)
        {
            _phoneNumber = phoneNumber;
        }

        public string Number
        {
            // Throws NullReferenceException when the wrapped PhoneNumber is null; IsNotEmpty
            // checks for that first.
            get { return _phoneNumber.Number; }
        }

        public string LineUri
        {
            // Example: "+1 (222) 333-4444" normalizes to 12223334444 and yields tel:+12223334444;
            // a number with no digits normalizes to "" and also yields an empty URI.
            get { return string.IsNullOrEmpty(NormalizedPhoneNumber) ? string.Empty : string.Format(PhoneNumberPattern, NormalizedPhoneNumber.TrimStart('+')); }
        }

        public string NormalizedPhoneNumber
        {
            get
            {
                return IsNotEmpty ? GetRawNumber(Number) : null;
            }
        }

        public bool IsNotEmpty
        {
            get { return _phoneNumber != null && !string.IsNullOrEmpty(_phoneNumber.Number); }
        }

        public static string GetRawNumber(string number)
        {
            if (!string.IsNullOrEmpty(number))
            {
                return NotDigitPattern.Replace(number, string.Empty);
            }
            else
            {
                return "";
            }
        }
    }
}
