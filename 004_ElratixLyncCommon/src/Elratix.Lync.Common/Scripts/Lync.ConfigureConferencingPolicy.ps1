# Creates or changes the conferencing policy $ExecData.conferencingPolicy.
$p = @{
	Identity = $ExecData.conferencingPolicy; MaxMeetingSize = $ExecData.MaxMeetingSize
	AllowIPAudio = $ExecData.AllowIPAudio; AllowIPVideo = $ExecData.AllowIPVideo
	AllowExternalUsersToRecordMeeting = $ExecData.AllowExternalUsersToRecordMeeting; AllowConferenceRecording = $ExecData.AllowConferenceRecording
	AllowUserToScheduleMeetingsWithAppSharing = $ExecData.AllowUserToScheduleMeetingsWithAppSharing
	AllowAnonymousParticipantsInMeetings = $ExecData.allowOrganizeMeetingWithAnonymousParticipants
	EnableAppDesktopSharing = $ExecData.EnableAppDesktopSharing; EnableDataCollaboration = $ExecData.EnableDataCollaboration
}
if (Get-CsConferencingPolicy -Identity $p.Identity -ErrorAction SilentlyContinue) { Set-CsConferencingPolicy @p } else { New-CsConferencingPolicy @p }
