/*
 * Defines the data shapes that XML-RPC.NET maps remote responses and arguments onto. Public field
 * names match the wire member names exactly, so renaming a field breaks the mapping. Every *Result
 * class derives from ExceptionWrapper, whose status and error fields CheckPOAError reads before
 * the caller sees the result field. Nullable struct results stay null when the server sends no
 * result. The two enums hold numeric codes for comparison with PoaOpenAPIException's ErrorCode and
 * ExceptionTypeId.
 */
using CookComputing.XmlRpc;

namespace Elratix.APSCommon.OpenAPI
{
    /// <summary>
    /// Holds the fields common to every response. All are nullable or reference types, so members
    /// the server omits stay null. The attribute tells the mapper to ignore missing members instead
    /// of failing.
    /// </summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class ExceptionWrapper
    {
        public string error_message;
        public int?   extype_id;
        public string module_id;
        /// <summary>
        /// Typed as object because its shape varies; CheckPOAError casts it to XmlRpcStruct when
        /// status is -1.
        /// </summary>
        public object properties;
        /// <summary>
        /// A value of -1 marks a failed call; null or any other value is treated as success.
        /// </summary>
        public int?   status;
        public int?   error_code;
    }

    /// <summary>
    /// Used both to request statistics reports and to read them back; GetPOAVersion sends one with
    /// name poaVersion and an empty value.
    /// </summary>
    public struct TNameValueProperty
    {
        public string name;
        public string value;

        public TNameValueProperty(string name, string value)
        {
            this.name = name;
            this.value = value;
        }
    }

    public class TNameValuePropertiesResult : ExceptionWrapper
    {
        public TNameValueProperty[] result;
    }

    /// <summary>
    /// Missing members are ignored, so account responses lacking some fields still map. Brand is
    /// nullable and stays null when no brand is returned.
    /// </summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public struct TAccountInfo
    {
        public int parent_account_id;
        public string account_type;
        public TAccountPerson person;
        public TAccountAddress address;
        public TAccountPhone phone;
        public TAccountFax fax;
        public string email;
        public TAccountBrand? brand;
    }

    public struct TAccountPerson
    {
        public string title;
        public string first_name;
        public string middle_name;
        public string last_name;
        public string company_name;
    }

    public struct TAccountAddress
    {
        public string street_name;
        public string house_num;
        public string address2;
        public string zipcode;
        public string city;
        public string country;
        public string state;
    }

    public struct TAccountPhone
    {
        public string country_code;
        public string area_code;
        public string phone_num;
        public string ext_num;
    }

    public struct TAccountFax
    {
        public string country_code;
        public string area_code;
        public string phone_num;
        public string ext_num;
    }

    public struct TAccountBrand
    {
        public int brand_id;
        public string name;
        public string domain_name;
    }

    public class TAccountInfoResult : ExceptionWrapper
    {
        public TAccountInfo? result;
    }

    public class TSubscriptionResult : ExceptionWrapper
    {
        public TSubscriptionData? result;
    }

    public class TAdUserInfoResult : ExceptionWrapper
    {
        public TAdUserInfoData? result;
    }

    #region Structures

    public struct TAdUserInfoData
    {
        public string[] ad_entries;
    }

    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public struct TServiceTemplateData
    {
        public int st_id;
        public int version;
        public string name;
        public int owner_id;
        public bool is_active;
        public bool autoprovidable;
        public TResourceType[] resource_types;
    }

    public struct TServiceInstance
    {
        public int service_instance_id;
        public string service_id;
        public string service_instance_status;
        public int parent_service_instance_id;
        public int resource_type_id;
        public TServiceInstanceSetting[] settings;
    }

    public struct TServiceInstanceSetting
    {
        public string name;
        public string value;
    }

    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public struct TResourceType
    {
        public string name;
        public string resclass_name;
        public int resource_type_id;
        /// <summary>
        /// Nullable so that a resource type with no parent maps to null.
        /// </summary>
        public int? parent_resource_type_id;
        public bool customizable;
        public bool system;
        public string subscription_name;
        public string measurement_unit;
        public string measurement_type;
        public string limit;
        public string usage;
        public string[] attributes;
        public TActParameter[] act_params;
        public TActParameter[] st_act_params;
    }

    public struct TSubscriptionData
    {
        public string name;
        public int owner_id;
        public int st_version;
        public int subscription_id;
        public int st_id;
        public bool is_active;
    }

    public struct TActParameter
    {
        public string var_name;
        public string var_value;
    }

    public struct TCreateDNSRecordData
    {
        public int record_id;
    }

    #endregion

    public class TUserInfoResult : ExceptionWrapper
    {
        public TUserInfoData? result;
    }

    /// <summary>
    /// Name/value pair used both in TUserInfoData.properties and as the change list that modifyUser
    /// sends.
    /// </summary>
    public struct TUserInfoProperties
    {
        public string name;
        public string value;

        public TUserInfoProperties(string name, string value)
        {
            this.name = name;
            this.value = value;
        }
    }

    public struct TUserInfoData
    {
        public int user_id;
        public int subscription_id;
        public string login;
        public bool enabled;
        public int status;
        public TUserInfoProperties[] properties;
        public string[] services;
    }

    public struct TUserIdData
    {
        public int user_id;
    }

    public class TUserIdResult : ExceptionWrapper
    {
        public TUserIdData? result;
    }

    public struct TUsersListItem
    {
        public int user_id;
        public string display_name;
        public string login;
    }

    public class TUsersListResult : ExceptionWrapper
    {
        public TUsersListItem[] result;
    }

    /// <summary>
    /// Unlike most results, result here is a non-nullable struct, so it can never be null; its
    /// fields hold default values when they are not filled.
    /// </summary>
    public class TServiceTemplateResult : ExceptionWrapper
    {
        public TServiceTemplateData result;
    }

    public class TCreateDNSRecordResult : ExceptionWrapper
    {
        public TCreateDNSRecordData? result;
    }

    public class TAddUserBindingResult : ExceptionWrapper
    {
        public string result;
    }

    public struct TUserServiceInstace
    {
        public int application_instance_id;
        public int service_instance_id;
        public string service_id;
    }

    public class TUserServiceInstancesResult : ExceptionWrapper
    {
        public TUserServiceInstace[] result;
    }

    public struct TSubscriptionApplicationInstance
    {
        public int application_instance_id;
        public int application_id;
        public string package_version;
        public string url;
        public string status;
        public int? rt_id;
    }

    public class TSubscriptionApplicationInstancesResult : ExceptionWrapper
    {
        public TSubscriptionApplicationInstance[] result;
    }

    public class TServiceInstancesResult : ExceptionWrapper
    {
        public TServiceInstance[] result;
    }

    /// <summary>
    /// The mailbox_id in result is the value that EnableSPLAFeature and DisableSPLAFeature take as
    /// their first argument.
    /// </summary>
    public class TUserMailboxResult : ExceptionWrapper
    {
        public TUserMailboxIdData? result;
    }

    public struct TUserMailboxIdData
    {
        public int mailbox_id;
    }

    #region POA error codes

    /// <summary>
    /// Values to compare with PoaOpenAPIException.ErrorCode, which carries the response's
    /// error_code, or 0 when it is absent.
    /// </summary>
    public enum POAOpenAPIErrorCodes
    {
        SubscriptionDoesNotExist = 2006,
        UserDoesNotExist = 1000,
        DNSRecordExists = 3000,
        DomainDoesNotExist = 3006,
    }   

    /// <summary>
    /// Values to compare with PoaOpenAPIException.ExceptionTypeId, which carries extype_id, or 0
    /// when it is absent.
    /// </summary>
    public enum POAOpenAPIExceptionTypes
    {
        UserMailboxNotFound = 108,
        SplaFeatureAlreadyEnabled = 222,
        SplaFeatureIsNotEnabled = 223,
    }
   
    #endregion POA error codes

    /// <summary>
    /// The signature is a plain string that OpenAPI only searches for the substring
    /// subscription_id.
    /// </summary>
    public class TMethodSignatureResult :ExceptionWrapper
    {
        public string signature;
    }

    /// <summary>
    /// Adds no fields and is used where only success or failure matters, which CheckPOAError
    /// decides from the inherited status.
    /// </summary>
    public class TStatusResult : ExceptionWrapper
    {
    }

    /// <summary>
    /// Photo content travels as a string, and SetUserPhoto sends the same form as photo_contents.
    /// </summary>
    public class TUserPhotoResult : ExceptionWrapper
    {
        public string result;
    }
}
