# Enables or disables ($ExecData.enabled) in Lync those of $ExecData.users that Lync knows.
$dc = $ExecData.preferredDomainController
foreach ($login in $ExecData.users) {
	$u = Get-CsUser -Identity $login -DomainController $dc -ErrorAction SilentlyContinue
	if ($u) { Set-CsUser -Identity $u.Identity -Enabled $ExecData.enabled -DomainController $dc }
}
