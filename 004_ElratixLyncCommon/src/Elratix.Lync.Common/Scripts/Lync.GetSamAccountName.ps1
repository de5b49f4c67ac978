# Returns the SAM account name of each login ($ExecData.users, user principal names) that has an AD account, keyed by the login.
$names = New-Object 'Collections.Generic.Dictionary[string,string]'
foreach ($login in $ExecData.users) {
	$u = Get-ADUser -Filter "UserPrincipalName -eq '$login'" -Server $ExecData.preferredDomainController
	if ($u) { $names[$login] = $u.SamAccountName }
}
$ExecData.Out.Return($names)
