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

if ($session) { Connect-LyncSession }
