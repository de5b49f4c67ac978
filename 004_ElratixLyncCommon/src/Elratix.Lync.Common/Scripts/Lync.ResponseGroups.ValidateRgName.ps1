# Returns whether no workflow of the response-group service RgsIdentity is already called Name.
$ExecData.Out.Return(-not (Get-CsRgsWorkflow -Identity $ExecData.RgsIdentity | Where-Object Name -eq $ExecData.Name))
