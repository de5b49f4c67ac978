# Creates the default policies when missing: the disabled conferencing policy (Lync.ConfigureConferencingPolicy then sets
# it like the other default conferencing policies) and the voice policy of the response groups.
$ExecData.Logger.Info("Default policies for the meet domain $($ExecData.baseMeetDomain)")
if (-not (Get-CsConferencingPolicy -Identity $DisabledConferencingPolicyName -ErrorAction SilentlyContinue)) {
	New-CsConferencingPolicy -Identity $DisabledConferencingPolicyName -AllowIPAudio $false -AllowIPVideo $false -EnableDataCollaboration $false
}
if (-not (Get-CsVoicePolicy -Identity $VoiceGreetingDefaultPolicyName -ErrorAction SilentlyContinue)) {
	New-CsVoicePolicy -Identity $VoiceGreetingDefaultPolicyName -Description "Voice policy of the response groups"
}
