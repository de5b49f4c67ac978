# Returns whether the voice policy $ExecData.VoicePolicyName exists.
$ExecData.Out.Return([bool](Get-CsVoicePolicy -Identity $ExecData.VoicePolicyName -ErrorAction SilentlyContinue))
