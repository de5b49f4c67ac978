# Returns the names of the per-user conferencing policies.
$ExecData.Out.Return([string[]]@(Get-CsConferencingPolicy -Filter "Tag:*" | ForEach-Object { $_.Identity -replace '^Tag:' }))
