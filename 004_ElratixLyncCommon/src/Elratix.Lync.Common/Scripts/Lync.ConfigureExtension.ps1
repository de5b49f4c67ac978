# Makes the user's extension dial its number in its organization: the normalization rule
# "<organization>/<user license>" ($ExecData.Identity) of the organization's dial plan.
$rule = @{ Identity = $ExecData.Identity; Pattern = "^$($ExecData.Extension)$"; Translation = $ExecData.phoneNumber }
if (Get-CsVoiceNormalizationRule -Identity $ExecData.Identity -ErrorAction SilentlyContinue) { Set-CsVoiceNormalizationRule @rule } else { New-CsVoiceNormalizationRule @rule }
