using System.Text.RegularExpressions;
using Elratix.Lync.Common.Interfaces;

namespace Elratix.SolvaFen.ProvisioningGateway.Models
{
    public class LyncPhoneNumber : IPhoneNumber
    {
        private const string PhoneNumberPattern = "tel:+{0}";
        private readonly PhoneNumber _phoneNumber;
        static readonly Regex DigitsOnly = new Regex(@"[^\d]");

        public LyncPhoneNumber(PhoneNumber phoneNumber)
        {
            _phoneNumber = phoneNumber;
        }

        public string Number
        {
            get { return _phoneNumber.Number; }
        }

        public string LineUri
        {
            get { return string.IsNullOrEmpty(NormalizedPhoneNumber) ? string.Empty : string.Format(PhoneNumberPattern, NormalizedPhoneNumber.TrimStart('+')); }
        }

        public string NormalizedPhoneNumber
        {
            get
            {
                return IsNotEmpty ? GetRowNumber(Number) : null;
            }
        }

        public bool IsNotEmpty
        {
            get { return _phoneNumber != null && !string.IsNullOrEmpty(_phoneNumber.Number); }
        }

        public static string GetRowNumber(string number)
        {
            if (!string.IsNullOrEmpty(number))
            {
                return DigitsOnly.Replace(number, string.Empty);
            }
            else
            {
                return "";
            }
        }
    }
}
