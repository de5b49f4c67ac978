/*
 * Holds one set of conferencing settings and a fixed table of four default policies built once for
 * the whole type. The defaults run from a locked-down policy allowing ten participants, basic
 * conferencing and no sharing, recording or anonymous access, up to one allowing 1000 participants
 * with integrated audio and full-desktop sharing. DefaultPolicies hands that table to callers
 * through the IConferencingPolicy interface.
 */
using System.Collections.Generic;
using Elratix.Lync.Common.Interfaces;
using Elratix.Lync.Common.Services;

namespace Elratix.SolvaFen.ProvisioningGateway.Models
{
	internal class ConferencingPolicy : IConferencingPolicy
	{
		/// <summary>
		/// Used as the name of the most restrictive default entry, so code outside this class can
		/// find that entry by name.
		/// </summary>
		internal const string DisabledPolicyName = "POA Disabled Conferencing Policy";
		/// <summary>
		/// Created once in the static initializer, so every caller of DefaultPolicies gets these
		/// same four instances in this order: Gold, Platinum, the disabled policy, then Silver.
		/// </summary>
		private static readonly IConferencingPolicy[] _defaultPolicies =
		{
			new ConferencingPolicy
			{
				PolicyName = "Gold",
				MaxParticipants = 250,
				ConferencingType = ConferencingType.IntegratedAudio,
				DesktopSharingIsEnabled = true,
				AllowRecordMeeting = true,
				CanAllowAttendeesToRecordMeeting = false,
				DesktopSharingType = DesktopSharingType.FullDesktop,
				DataCollaborationIsEnabled = true,
				AnonymousParticipants = true
			},
			new ConferencingPolicy
			{
				PolicyName = "Platinum",
				MaxParticipants = 1000,
				ConferencingType = ConferencingType.IntegratedAudio,
				DesktopSharingIsEnabled = true,
				AllowRecordMeeting = true,
				CanAllowAttendeesToRecordMeeting = true,
				DesktopSharingType = DesktopSharingType.FullDesktop,
				DataCollaborationIsEnabled = true,
				AnonymousParticipants = true
			},
			new ConferencingPolicy
			{
				PolicyName = DisabledPolicyName,
				MaxParticipants = 10,
				ConferencingType = ConferencingType.Basic,
				DesktopSharingIsEnabled = false,
				AllowRecordMeeting = false,
				CanAllowAttendeesToRecordMeeting = false,
				DesktopSharingType = DesktopSharingType.Web,
				DataCollaborationIsEnabled = false,
				AnonymousParticipants = false
			},
			new ConferencingPolicy
			{
				PolicyName = "Silver",
				MaxParticipants = 5,
				ConferencingType = ConferencingType.Premium,
				DesktopSharingIsEnabled = true,
				AllowRecordMeeting = true,
				CanAllowAttendeesToRecordMeeting = false,
				DesktopSharingType = DesktopSharingType.Web,
				DataCollaborationIsEnabled = true,
				AnonymousParticipants = false
			}
		};

		public string PolicyName { get; set; }

		public int MaxParticipants { get; set; }

		public ConferencingType ConferencingType { get; set; }

		public bool DesktopSharingIsEnabled { get; set; }

		public bool AllowRecordMeeting { get; set; }

		/// <summary>
		/// Among the defaults, only Platinum sets this to true.
		/// </summary>
		public bool CanAllowAttendeesToRecordMeeting { get; set; }

		public DesktopSharingType DesktopSharingType { get; set; }

		public bool DataCollaborationIsEnabled { get; set; }

		public bool AnonymousParticipants { get; set; }

		/// <summary>
		/// Returns the array itself typed as IEnumerable rather than a copy, so the elements are
		/// shared, not rebuilt per call.
		/// </summary>
		public static IEnumerable<IConferencingPolicy> DefaultPolicies
		{
			get { return _defaultPolicies; }
		}
	}
}
