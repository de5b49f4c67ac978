/*
 * Names shared between C# and the embedded PowerShell scripts: keys of a script's input
 * dictionary, which reaches the script as the ExecData hashtable, and names of runspace variables
 * set by LyncPowerShellRunspace. ExecData is built with a case-insensitive comparer, so names such
 * as MaxMeetingSize and conferencingPolicy can be looked up in any casing.
 */
using System;
using Elratix.Lync.Common.PowerShell;

namespace Elratix.Lync.Common.PowerShell
{
	static class PSParamNames
	{
		/// <summary>
		/// These are plain static strings, not const or readonly, so any code in the assembly can
		/// reassign one and change the key for every later script.
		/// </summary>
		public static string ConferencingPolicy="conferencingPolicy";
		public static string MaxMeetingSize="MaxMeetingSize";
		public static string AllowIPAudio="AllowIPAudio";
		public static string AllowIPVideo="AllowIPVideo";
		public static string AllowExternalUsersToRecordMeeting="AllowExternalUsersToRecordMeeting";
		public static string AllowConferenceRecording="AllowConferenceRecording";
		public static string AllowUserToScheduleMeetingsWithAppSharing="AllowUserToScheduleMeetingsWithAppSharing";
		public static string AllowOrganizeMeetingWithAnonymousParticipants="allowOrganizeMeetingWithAnonymousParticipants";
		public static string EnableAppDesktopSharing="EnableAppDesktopSharing";
		public static string EnableDataCollaboration="EnableDataCollaboration";
		public static string User="user";
		public static string LineURI="lineURI";
		public static string PolicyName="policyName";
		public static string OrganizationId="organizationId";
		public static string IsCreated="isCreated";
		public static string Upn="upn";
		public static string SipDomain="sipDomain";
		public static string PrimaryURI="primaryURI";
		public static string ArchiveInternalCommunications="archiveInternalCommunications";
		public static string TelephonyType="telephonyType";
		public static string Login="login";
		public static string Password="password";
		public static string WindowsDomain="windowsDomain";
		public static string BaseMeetDomain="baseMeetDomain";
		public static string PreferredDomainController="preferredDomainController";
		public static string PoolFQDN="poolFQDN";
		public static string ActionType="actionType";
		public static string Domains="domains";
		public static string OkIfExists="okIfExists";
		public static string Enabled="enabled";
		public static string OkIfNotExists="okIfNotExists";
		public static string Users="users";
		public static string PhoneNumber="phoneNumber";
		public static string ExternalExchangeIntegration="externalExchangeIntegration";
		public static string RCCGatewayFQDN="rccGatewayFQDN";
		public static string RCCGatewayPort="rccGatewayPort";
		public static string RCCGatewayTls="rccGatewayTls";
		public static string IsRcc="IsRcc";
		public static string ScriptName="scriptName";
		public static string VoicePolicyName="VoicePolicyName";
		public static string OldSipDomain="oldSipDomain";

		/// <summary>
		/// These must stay equal to the names written literally inside the Info and Return script
		/// blocks of LyncPowerShellRunspace.ExecuteScript ($scriptLog, $scriptResult); changing one
		/// without the blocks makes those blocks call Add on a variable the runspace never set.
		/// </summary>
		public static string ScriptResult="scriptResult";
		public static string ScriptLog="scriptLog";
		/// <summary>
		/// Logger and Out are added to the script's RunspaceInput and reach the script as ExecData
		/// entries; a caller key equal to either one throws in Dictionary.Add, and one differing
		/// only in case throws in the case-insensitive Hashtable copy.
		/// </summary>
		public static string Logger="Logger";
		public static string Out="Out";
		/// <summary>
		/// Names the runspace variable holding the case-insensitive copy of all script inputs.
		/// </summary>
		public static string ExecData="ExecData";

		// Federation
		public static string EnableFederation="EnableFederation";
		public static string FederatedDomains="FederatedDomains";
		public static string TenantId="TenantId";

		// Meet Preferences
		public static string EnablePhotosFromADOnly = "enablePhotosFromADOnly";

		public static string CreateFlag="create";

		public static string OrganizationsList="organizationsList";

		/// <summary>
		/// Names the runspace variable set by CreateSession; CloseSession formats it into if
		/// ($session) { $session.Disconnect() }.
		/// </summary>
		public static string Session="session";

		// Response groups
		public static string RgsIdentity="RgsIdentity";
		/// <summary>
		/// Response group keys follow the same rule: two keys differing only in case, such as
		/// RgsIdentity and rgsidentity, cannot both be in one input.
		/// </summary>
		public static string RgsAgentAlertTime = "RgsAgentAlertTime";
		public static string RgsAgentParticipationPolicy = "RgsAgentParticipationPolicy";
		public static string RgsAgents = "RgsAgents";
		public static string RgsRoutingMethod = "RgsRoutingMethod";
		public static string RgsOverflow = "RgsOverflow";
		public static string RgsTimeout = "RgsTimeout";
		public static string RgsQueueId = "RgsQueueId";
		public static string RgsAgentGroupId = "RgsAgentGroupId";
		public static string RgsAgentAnonymity = "RgsAgentAnonymity";
		public static string RgsMusicOnHold = "RgsMusicOnHold";
		public static string RgsWelcomeMessage = "RgsWelcomeMessage";
		public static string RgsNonBusinessHoursAction = "RgsNonBusinessHoursAction";
		public static string RgsWorkflowType = "RgsWorkflowType";
		public static string RgsMenu = "RgsMenu";
		public static string RgsScheduleId = "RgsScheduleId";
		public static string RgsBusinessDays = "RgsBusinessDays";
		public static string RgAudioFile = "RgAudioFile";
		public static string Workflows = "workflows";
		public static string Active = "active";
		public static string Language = "Language";
		public static string Description = "Description";
		public static string Identity = "Identity";
		public static string Extension = "Extension";
		public static string Name = "Name";
		public static string IsNew = "IsNew";
		public static string TimeZone = "TimeZone";
		public static string FilePath = "FilePath";
		public static string PstnUsages = "PstnUsages";
		public static string DialinUrl = "DialinUrl";
	}
}
