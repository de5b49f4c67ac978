# Returns the SAM account names of those of $ExecData.users (user principal names) found in AD, by login.
$names = New-Object "Collections.Generic.Dictionary[string,string]"
foreach ($login in $ExecData.users) {
	$u = Get-ADUser -Filter "UserPrincipalName -eq '$login'" -Server $ExecData.preferredDomainController
	if ($u) { $names[$login] = $u.SamAccountName }
}
$ExecData.Out.Return($names)
