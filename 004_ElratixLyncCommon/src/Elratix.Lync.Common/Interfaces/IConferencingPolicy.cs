/*
 * Read-only description of a named conferencing policy: participant limit, conferencing and
 * desktop-sharing types, and flags for sharing, recording, data collaboration and anonymous
 * participants.
 */
using Elratix.Lync.Common.Services;

namespace Elratix.Lync.Common.Interfaces
{
	public interface IConferencingPolicy
	{
		string PolicyName { get;}

		int MaxParticipants { get;}

		ConferencingType ConferencingType{ get;}

		bool DesktopSharingIsEnabled{get;}

		bool AllowRecordMeeting{get;}

		bool CanAllowAttendeesToRecordMeeting{get;}

		DesktopSharingType DesktopSharingType {get;}

		bool DataCollaborationIsEnabled {get;}

		bool AnonymousParticipants{get;}
	}
}
