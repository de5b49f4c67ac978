# Removes the extension rule "<organization>/<user license>" ($ExecData.Identity) when there is one.
if (Get-CsVoiceNormalizationRule -Identity $ExecData.Identity -ErrorAction SilentlyContinue) { Remove-CsVoiceNormalizationRule -Identity $ExecData.Identity }
