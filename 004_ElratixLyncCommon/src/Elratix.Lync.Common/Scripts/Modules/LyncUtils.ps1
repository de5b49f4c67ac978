# Common module of the Lync scripts: opens the remote session to the Lync pool that $session describes and imports its cmdlets.

# Credential of $login ("domain\login" when a domain is given and the login does not name one).
function New-LyncCredential([string]$login, [string]$password, [string]$domain) {
	if ($domain -and $login -notmatch '[\\@]') { $login = "$domain\$login" }
	New-Object PSCredential($login, (ConvertTo-SecureString $password -AsPlainText -Force))
}

# Connects once: a session whose imported module is still loaded is kept; $session.Disconnect() closes it.
function Connect-LyncSession {
	if ($session._session -and (Get-Module | Where-Object { $session._importedModules -contains $_.Name })) { return }
	$session.Disconnect()
	$session._session = New-PSSession -ConnectionUri "https://$($session._server)/OcsPowershell" -Credential (New-LyncCredential $session._login $session._password)
	[void]$session._importedModules.Add((Import-PSSession $session._session).Name)
}

# Switches federation on or off for the tenant $tenant; $domains (IFederatedDomains) gives the allowed or blocked domains.
function Set-LyncTenantFederation([string]$tenant, [bool]$enable, $domains) {
	$p = @{ Tenant = $tenant; AllowFederatedUsers = $enable }
	if ($domains) {
		$p.AllowedDomains = if ($domains.ActiveDomainList -match '^Allow') {
			New-CsEdgeAllowList -AllowedDomain @($domains.AllowedDomains | ForEach-Object { New-CsEdgeDomainPattern -Domain $_ })
		} else { New-CsEdgeAllowAllKnownDomains }
		$p.BlockedDomains = @(if ($domains.ActiveDomainList -match '^Block') { $domains.BlockedDomains | ForEach-Object { New-CsEdgeDomainPattern -Domain $_ } })
	}
	Set-CsTenantFederationConfiguration @p
}

if ($session) { Connect-LyncSession }
