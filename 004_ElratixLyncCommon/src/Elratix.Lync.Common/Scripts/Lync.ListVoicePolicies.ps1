# Returns "" (the global voice policy) and the names of the per-user voice policies.
$ExecData.Out.Return([string[]](@("") + @(Get-CsVoicePolicy -Filter "Tag:*" | ForEach-Object { $_.Identity -replace '^Tag:' })))
