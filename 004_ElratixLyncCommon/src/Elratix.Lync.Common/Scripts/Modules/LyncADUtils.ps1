# Active Directory helpers of the Lync scripts.

# The domain controller $server reached as $domain\$login, or $null when it cannot be reached or the logon fails.
function Get-LyncDomainController([string]$server, [string]$domain, [string]$login, [string]$password) {
	try { Get-ADDomainController -Server $server -Credential (New-LyncCredential $login $password $domain) } catch { $null }
}
