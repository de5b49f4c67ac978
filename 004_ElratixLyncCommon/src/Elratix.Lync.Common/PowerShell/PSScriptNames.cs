/*
 * Names of the PowerShell scripts embedded in the assembly. LyncPowerShellRunspace turns each
 * value into a manifest resource name through the pattern Elratix.Lync.Common.Scripts.{0}.ps1 and
 * throws ArgumentException when no such resource exists, so a value has to match the resource
 * name, not the field name.
 */
using Elratix.Lync.Common.PowerShell;

namespace Elratix.Lync.Common.PowerShell
{
	static class PSScriptNames
	{
		/// <summary>
		/// Example: Lync.InitializeDefaultPolicies resolves to the resource
		/// Elratix.Lync.Common.Scripts.Lync.InitializeDefaultPolicies.ps1.
		/// </summary>
		public static string InitializeDefaultPolicies = "Lync.InitializeDefaultPolicies";

		public static string ConfigureConferencingPolicy = "Lync.ConfigureConferencingPolicy";

		public static string AssignPhoneNumber="Lync.AssignPhoneNumber";

		public static string GetConferencingPolicy = "Lync.GetConferencingPolicy";

		public static string ConfigureUser = "Lync.ConfigureUser";

		public static string RemoveUser = "Lync.RemoveUser";

		public static string IsConferencingPolicyExists = "Lync.IsConferencingPolicyExists";

		public static string UpdateUsers = "Lync.UpdateUsers";

		public static string ConfigureOrganization = "Lync.ConfigureOrganization";

		public static string ConfigureExtension="Lync.ConfigureExtension";

		public static string RemoveExtension="Lync.RemoveExtension";

		public static string RemoveOrganization = "Lync.RemoveOrganization";

		public static string SyncDialPlans = "Lync.SyncDialPlans";

		public static string IsSipDomainUsed = "Lync.IsSipDomainUsed";

		public static string IsMeetDomainUnique = "Lync.IsMeetDomainUnique";

		public static string ValidatePoolFqdn = "Lync.ValidatePoolFqdn";

		public static string ValidateDcName = "Lync.ValidateDcName";

		/// <summary>
		/// Field and script names differ here; lookup uses the value, so this field loads
		/// Lync.DoesVoicePolicyExist.ps1 from the Scripts resources.
		/// </summary>
		public static string ValidateVoicePolicyName = "Lync.DoesVoicePolicyExist";

		public static string AddUserToTenant = "Lync.AddUserToTenant";

		public static string ChangeTenantFederation = "Lync.ChangeTenantFederation";

		public static string UpdateTenantSimpleUrls = "Lync.UpdateTenantSimpleUrls";

		public static string RemoveSipDomains = "Lync.RemoveSipDomains";

		/// <summary>
		/// The extra segment becomes part of the resource name: this value resolves to
		/// Elratix.Lync.Common.Scripts.Lync.ResponseGroups.ValidateRgsIdentity.ps1.
		/// </summary>
		public static string ValidateRgsIdentity = "Lync.ResponseGroups.ValidateRgsIdentity";

		public static string ValidateRgName = "Lync.ResponseGroups.ValidateRgName";

		public static string ConfigureQueue = "Lync.ResponseGroups.ConfigureQueue";

		public static string AddAgents = "Lync.ResponseGroups.AddAgents";

		public static string RemoveAgents = "Lync.ResponseGroups.RemoveAgents";

		public static string RemoveQueue = "Lync.ResponseGroups.RemoveQueue";

		public static string ConfigureWorkflow = "Lync.ResponseGroups.ConfigureWorkflow";

		public static string ConfigureSchedule = "Lync.ResponseGroups.ConfigureSchedule";

		/// <summary>
		/// As with RemoveRgWorkflow and UpdateRgWorkflows below, the field name differs from the
		/// value; the script loaded is Lync.ResponseGroups.RemoveSchedule.
		/// </summary>
		public static string RemoveRgSchedule = "Lync.ResponseGroups.RemoveSchedule";

		public static string ConfigureQueueOverflow = "Lync.ResponseGroups.ConfigureQueueOverflow";

		public static string ConfigureQueueTimeout = "Lync.ResponseGroups.ConfigureQueueTimeout";

		public static string ConfigureRgPhoneNumber = "Lync.ResponseGroups.ConfigureRgPhoneNumber";

		public static string RemoveRgWorkflow = "Lync.ResponseGroups.RemoveWorkflow";

		public static string SetWorkflowSchedule = "Lync.ResponseGroups.SetWorkflowSchedule";

		/// <summary>
		/// The next seven fields are readonly; all others in this class are plain static fields
		/// that any code in the assembly can reassign.
		/// </summary>
		public static readonly string CheckRgPrimaryUri = "Lync.ResponseGroups.CheckRgPrimaryUri";

		public static readonly string ImportAudioFile = "Lync.ResponseGroups.ImportAudioFile";

		public static readonly string ConfigureRgMusicOnHold = "Lync.ResponseGroups.ConfigureRgMusicOnHold";

		public static readonly string ConfigureVoicePolicy = "Lync.ConfigureVoicePolicy";

		public static readonly string GrantRgVoicePolicy = "Lync.ResponseGroups.GrantRgVoicePolicy";

		public static readonly string ListConferencingPolicies = "Lync.ListConferencingPolicies";
		public static readonly string ListVoicePolicies = "Lync.ListVoicePolicies";

		public static string ValidateLyncModules = "Lync.ValidateLyncModules";

		public static string UpdateRgWorkflows = "Lync.ResponseGroups.UpdateWorkflows";

		public static string IsUserHasVoiceMail = "Lync.IsUserHasVoiceMail";

        /// <summary>
        /// Resolves to Elratix.Lync.Common.Scripts.Lync.GetSamAccountName.ps1; a missing resource
        /// surfaces as ArgumentException before the script runs.
        /// </summary>
        public static string GetSamAccountName = "Lync.GetSamAccountName";
    }
}
