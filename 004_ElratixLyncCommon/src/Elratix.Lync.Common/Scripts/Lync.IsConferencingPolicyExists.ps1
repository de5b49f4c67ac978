# Returns whether the conferencing policy $ExecData.conferencingPolicy exists.
$ExecData.Out.Return([bool](Get-CsConferencingPolicy -Identity $ExecData.conferencingPolicy -ErrorAction SilentlyContinue))
