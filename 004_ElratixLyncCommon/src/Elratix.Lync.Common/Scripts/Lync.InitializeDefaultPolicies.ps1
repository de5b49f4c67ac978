# Creates the default policies when missing: the disabled conferencing policy (Lync.ConfigureConferencingPolicy then sets
# it like the other default conferencing policies), the voice policy of the response groups and the archiving policy of the
# profiles that archive messages (Lync.ConfigureUser).
$ExecData.Logger.Info("Default policies for the meet domain $($ExecData.baseMeetDomain)")
if (-not (Get-CsConferencingPolicy -Identity $DisabledConferencingPolicyName -ErrorAction SilentlyContinue)) {
	New-CsConferencingPolicy -Identity $DisabledConferencingPolicyName -AllowIPAudio $false -AllowIPVideo $false -EnableDataCollaboration $false
}
if (-not (Get-CsVoicePolicy -Identity $VoiceGreetingDefaultPolicyName -ErrorAction SilentlyContinue)) {
	New-CsVoicePolicy -Identity $VoiceGreetingDefaultPolicyName -Description "Voice policy of the response groups"
}
if (-not (Get-CsArchivingPolicy -Identity $ArchivingPolicyName -ErrorAction SilentlyContinue)) {
	New-CsArchivingPolicy -Identity $ArchivingPolicyName -ArchiveInternal $true -ArchiveExternal $true
}
