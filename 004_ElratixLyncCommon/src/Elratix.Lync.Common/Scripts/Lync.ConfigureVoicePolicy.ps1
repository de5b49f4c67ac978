# Creates or changes the voice policy $ExecData.Identity (its PSTN usages only when given).
$p = @{ Identity = $ExecData.Identity; Description = $ExecData.Description }
if ($null -ne $ExecData.PstnUsages) { $p.PstnUsages = $ExecData.PstnUsages }
if (Get-CsVoicePolicy -Identity $p.Identity -ErrorAction SilentlyContinue) { Set-CsVoicePolicy @p } else { New-CsVoicePolicy @p }
