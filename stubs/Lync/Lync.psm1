# Stand-in for Lync Server 2013 (Hosting Pack) and its Active Directory, in place of the remote PowerShell session to the pool.
# Loading: this folder's parent is on PSModulePath and the host runs `Import-Module Lync` before each script, so that
# New-PSSession / Import-PSSession / Remove-PSSession below replace remoting: Import-PSSession brings the *-Cs* cmdlets
# in as a temporary module (as a real implicit-remoting session does). The *-AD* cmdlets are exported directly.
# State: one JSON file named by $env:LYNC_STATE_FILE (written as {} when missing), read (and written back by the cmdlets
# that change it) on each call. Seed it by editing the file:
# {
#   "Pools": [ { "Fqdn": "pool01.contoso.com", "Site": "Site1" } ],
#   "DomainControllers": [ { "HostName": "dc01.contoso.com", "Domain": "contoso.com" } ],
#   "Users": [ { "SamAccountName": "admin", "UserPrincipalName": "admin@contoso.com", "DistinguishedName": "CN=admin,CN=Users,DC=contoso,DC=com", "Password": "secret" } ],
#   "SimpleUrlConfigurations": [ { "Identity": "Global", "SimpleUrl": [ { "Component": "Meet", "Domain": "contoso.com", "ActiveUrl": "https://meet.contoso.com" } ] } ]
# }

function Read-LyncState {
	if (-not (Test-Path $env:LYNC_STATE_FILE)) { Save-LyncState @{} }
	Get-Content $env:LYNC_STATE_FILE -Raw | ConvertFrom-Json -AsHashtable
}

function Save-LyncState($state) { $state | ConvertTo-Json -Depth 20 | Set-Content $env:LYNC_STATE_FILE }

# The user that $credential names ("DOMAIN\sam", "upn" or "sam") when its password matches, else an error.
function Assert-Credential([pscredential]$credential) {
	$name = $credential.UserName -replace '^.*\\'
	foreach ($u in (Read-LyncState).Users) {
		if (($u.SamAccountName -eq $name -or $u.UserPrincipalName -eq $name) -and $u.Password -ceq $credential.GetNetworkCredential().Password) { return }
	}
	throw "The user name or password is incorrect."
}

#region Remote session

function New-PSSession([uri]$ConnectionUri, [pscredential]$Credential) {
	[pscustomobject]@{ Id = [guid]::NewGuid().ToString('N'); ComputerName = $ConnectionUri.Host; UserName = $Credential.UserName; State = 'Opened' }
}

function Import-PSSession($Session) {
	$commands = @{}
	foreach ($f in Get-ChildItem function:*-Cs*) { $commands[$f.Name] = $f.ScriptBlock }
	New-Module -Name "tmp_$($Session.Id)" -ArgumentList $commands -ScriptBlock { param($c) foreach ($k in $c.Keys) { Set-Item "function:$k" $c[$k] } } |
		Import-Module -Global -PassThru
}

function Remove-PSSession($Session) { $Session.State = 'Closed' }

#endregion

#region Lync cmdlets (through the session)

function Get-CsPool { foreach ($p in (Read-LyncState).Pools) { [pscustomobject]$p } }

function Get-CsSimpleUrlConfiguration { foreach ($c in (Read-LyncState).SimpleUrlConfigurations) { [pscustomobject]$c } }

#endregion

#region Active Directory cmdlets

function Get-ADDomainController([string]$Server, [pscredential]$Credential) {
	$dc = (Read-LyncState).DomainControllers | Where-Object { $_.HostName -eq $Server }
	if (-not $dc) { throw "Unable to contact the server $Server." }
	Assert-Credential $Credential
	[pscustomobject]$dc
}

#endregion

# The other cmdlets, one file an area (tenants, users, response groups...) beside this one.
foreach ($part in Get-ChildItem "$PSScriptRoot/*.ps1") { . $part.FullName }

Export-ModuleMember -Function New-PSSession, Import-PSSession, Remove-PSSession, *-AD*
