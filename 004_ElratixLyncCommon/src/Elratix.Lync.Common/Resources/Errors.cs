/*
 * Gathers error code strings as named constants in one class, so every use shares one spelling.
 * The values are uppercase tokens, and most are prefixed LYNC_ERROR_COMMON_. The two user profile
 * entries at the end use a LYNC_SERVICE_USERPROFILE prefix instead.
 */
namespace Elratix.Lync.Common.Resources
{
    /// <summary>
    /// With no access modifier the class is internal, so only this assembly can reference it. Being
    /// const, each value is copied into every use at compile time.
    /// </summary>
    static class Errors
    {
        public const string InvalidLoginFormat = "LYNC_ERROR_COMMON_INVALIDLOGINFORMAT";
        public const string MeetDomainIsNotUnique = "LYNC_ERROR_COMMON_MEETDOMAINISNOTUNIQUE";
        public const string LyncModulesAbsent = "LYNC_ERROR_COMMON_LYNCMODULESABSENT";
        public const string InvalidSKUName = "LYNC_ERROR_COMMON_INVALIDSKUNAME";
        public const string XmlRpcURIIsRequired = "LYNC_ERROR_COMMON_XMLRPCURIISREQUIRED";
        public const string InvalidUserName = "LYNC_ERROR_COMMON_INVALIDUSERNAME";
        /// <summary>
        /// Here and on the next line the tokens shorten the wording to PREFDC and GETPREFDC, so
        /// searching for the constant name will not find the token.
        /// </summary>
        public const string InvalidPreferredDomainController = "LYNC_ERROR_COMMON_INVALIDPREFDC";
        public const string GetDomainControllersError = "LYNC_ERROR_COMMON_GETPREFDC";
        public const string InvalidPoolFqdn = "LYNC_ERROR_COMMON_INVALIDPOOLFQDN";
        public const string TelephonyTypeIsDisabled = "LYNC_ERROR_COMMON_TELEPHONYTYPEISDISABLED";
        public const string ConfPolicyIsNotRegistered = "LYNC_ERROR_COMMON_CONFPOLICYISNOTREGISTERED";

        public const string InvalidExtensionLength = "LYNC_ERROR_COMMON_INVALIDEXTENSIONLENGTH";
        public const string UserProfileCannotBeChanged = "LYNC_ERROR_COMMON_USERPROFILECANNOTBECHANGED";
        /// <summary>
        /// The token uses the wording UNKNOWNPOOLNAME rather than the constant's name.
        /// </summary>
        public const string UnknownPhoneNumberPool = "LYNC_ERROR_COMMON_UNKNOWNPOOLNAME";
        public const string PhoneNumberIsNotSelected = "LYNC_ERROR_COMMON_PHONENUMBERISNOTSELECTED";
        public const string PhoneNumberIsStillAttached = "LYNC_ERROR_COMMON_PHONENUMBERISSTILLATTACHED";
        public const string RangeIsNotDefined = "LYNC_ERROR_COMMON_RANGEISNOTDEFINED";
        public const string PhoneNumberListIsEmpty = "LYNC_ERROR_COMMON_PHONENUMBERLISTISEMPTY";
        public const string PhoneNumberIsNotAllocated = "LYNC_ERROR_COMMON_PHONENUMBERISNOTATTACHED";
        public const string LineURIIsRequired = "LYNC_ERROR_COMMON_LINEURIISREQUIRED";

        public const string PhoneNumberIsNotPreallocated = "LYNC_ERROR_COMMON_PHONENUMBERISNOTPREALLOCATED";
        public const string PhoneNumberIsRequired = "LYNC_ERROR_COMMON_PHONENUMBERISREQUIRED";
        public const string ExtensionIsRequired = "LYNC_ERROR_COMMON_EXTENSIONISREQUIRED";
        public const string PhoneNumberCannotBeChanged = "LYNC_ERROR_COMMON_PHONENUMBERCANNOTBECHANGED";

        /// <summary>
        /// The token shortens WebService to WSC.
        /// </summary>
        public const string PhoneNumberWebServiceIsNotConfigured = "LYNC_ERROR_COMMON_PHONENUMBERWSCISNOTCONFIGURED";
        public const string ExtensionFormatError = "LYNC_ERROR_COMMON_INVALIDEXTENSIONFORMAT";
        public const string AutodiscoverIsNotSpecified = "LYNC_ERROR_COMMON_AUTODISCOVERISNOTSPECIFIED";
        public const string VoicePolicyDoesNotExist = "LYNC_ERROR_COMMON_VOICEPOLICYDOESNOTEXIST";

        /// <summary>
        /// These two values use the LYNC_SERVICE_USERPROFILE prefix, so matching on
        /// LYNC_ERROR_COMMON_ will not catch them.
        /// </summary>
        public const string AbsentAdEntry = "LYNC_SERVICE_USERPROFILE_ERRORMESSAGE_ABSENTADENTRY";
        public const string UserDoesNotExist = "LYNC_SERVICE_USERPROFILE_USERDOESNOTEXIST";
    }
}
