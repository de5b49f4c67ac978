# Switches federation on or off ($ExecData.EnableFederation, with $ExecData.FederatedDomains when on) for the tenant of the
# first of $ExecData.users that Lync knows. Returns whether there was one: the tenant is then done.
$dc = $ExecData.preferredDomainController
$user = $ExecData.users | ForEach-Object { Get-CsUser -Identity $_ -DomainController $dc -ErrorAction SilentlyContinue } | Where-Object TenantId | Select-Object -First 1
if ($user) {
	$p = @{ Tenant = $user.TenantId; AllowFederatedUsers = [bool]$ExecData.EnableFederation }
	$fd = $ExecData.FederatedDomains
	if ($fd) {
		$p.AllowedDomains = if ($fd.ActiveDomainList -match '^Allow') {
			New-CsEdgeAllowList -AllowedDomain @($fd.AllowedDomains | ForEach-Object { New-CsEdgeDomainPattern -Domain $_ })
		} else { New-CsEdgeAllowAllKnownDomains }
		$p.BlockedDomains = @(if ($fd.ActiveDomainList -match '^Block') { $fd.BlockedDomains | ForEach-Object { New-CsEdgeDomainPattern -Domain $_ } })
	}
	Set-CsTenantFederationConfiguration @p
}
$ExecData.Out.Return([bool]$user)
