# Stand-in for Lync Server 2013 tenants (organizations), their policies, federation and simple URLs, with the AD OUs
# that carry the tenants (dot-sourced by Lync.psm1). State:
#   "OrganizationalUnits": [ { "Name", "DistinguishedName", "msRTCSIP-TenantId" } ]  (a tenant is an OU with a tenant id)
#   "ConferencingPolicies", "VoicePolicies", "ArchivingPolicies", "DialPlans", "ClientPolicies": [ { "Identity": "Global" | "Tag:<name>", <settings> } ]
#   "TenantFederationConfigurations": [ { "Identity": "Tenant:<tenant id>", "AllowFederatedUsers", "AllowedDomains", "BlockedDomains" } ]
#   "SimpleUrlConfigurations" (see Lync.psm1) may hold "Tenant:<tenant id>" items.
# "Global" and "Tenant:<id>" items exist before they are first written; a "Tag:" item must be created (New-*) first.

function Resolve-LyncIdentity([string]$id) { if ($id -match ':' -or $id -eq 'Global') { $id } else { "Tag:$id" } }

# The items of list $kind whose Identity is $Identity (a bare name stands for "Tag:<name>") and is like $Filter.
function Get-LyncItem([string]$kind, [string]$Identity, [string]$Filter) {
	$Identity = if ($Identity) { Resolve-LyncIdentity $Identity }
	foreach ($i in (Read-LyncState)[$kind]) {
		if ((-not $Identity -or $i.Identity -eq $Identity) -and $i.Identity -like "$(if ($Filter) { $Filter } else { '*' })") { [pscustomobject]$i }
	}
}

# Creates ($new) or changes the item $values.Identity of list $kind with the other $values.
function Write-LyncItem([string]$kind, [hashtable]$values, [bool]$new) {
	$state = Read-LyncState
	$id = Resolve-LyncIdentity $values.Identity
	$list = @($state[$kind] | Where-Object { $_ })
	$item = $list | Where-Object Identity -eq $id
	if ($new -and $item) { throw "Cannot create `"$id`" because it already exists." }
	if (-not ($new -or $item -or $id -match '^(Global|Tenant:.*)$')) { throw "Cannot get `"$id`" because it does not exist." }
	if (-not $item) { $item = @{}; $state[$kind] = $list + $item }
	foreach ($k in $values.Keys) { $item[$k] = $values[$k] }
	$item.Identity = $id
	Save-LyncState $state
}

function Remove-LyncItem([string]$kind, [string]$Identity) {
	$state = Read-LyncState
	$id = Resolve-LyncIdentity $Identity
	if (-not ($state[$kind] | Where-Object Identity -eq $id)) { throw "Cannot get `"$id`" because it does not exist." }
	$state[$kind] = @($state[$kind] | Where-Object Identity -ne $id)
	Save-LyncState $state
}

#region Lync cmdlets (through the session); each New-* is its Set-* that creates

function Get-CsConferencingPolicy([string]$Identity, [string]$Filter) { Get-LyncItem ConferencingPolicies $Identity $Filter }
function Set-CsConferencingPolicy([string]$Identity, [int]$MaxMeetingSize, [bool]$AllowIPAudio, [bool]$AllowIPVideo, [bool]$AllowExternalUsersToRecordMeeting,
	[bool]$AllowConferenceRecording, [bool]$AllowUserToScheduleMeetingsWithAppSharing, [bool]$AllowAnonymousParticipantsInMeetings,
	[ValidateSet('None', 'SingleApplication', 'Desktop')][string]$EnableAppDesktopSharing, [bool]$EnableDataCollaboration) {
	Write-LyncItem ConferencingPolicies $PSBoundParameters ($MyInvocation.MyCommand.Name -like 'New-*')
}

function Get-CsVoicePolicy([string]$Identity, [string]$Filter) { Get-LyncItem VoicePolicies $Identity $Filter }
function Set-CsVoicePolicy([string]$Identity, [string]$Description, [string[]]$PstnUsages) {
	Write-LyncItem VoicePolicies $PSBoundParameters ($MyInvocation.MyCommand.Name -like 'New-*')
}

function Get-CsArchivingPolicy([string]$Identity) { Get-LyncItem ArchivingPolicies $Identity }
function New-CsArchivingPolicy([string]$Identity, [bool]$ArchiveInternal, [bool]$ArchiveExternal) { Write-LyncItem ArchivingPolicies $PSBoundParameters $true }

function Get-CsDialPlan([string]$Identity) { Get-LyncItem DialPlans $Identity }
function New-CsDialPlan([string]$Identity) { Write-LyncItem DialPlans $PSBoundParameters $true }
# Removes the dial plan with its normalization rules ("<dial plan>/<name>", see Users.ps1).
function Remove-CsDialPlan([string]$Identity) {
	Remove-LyncItem DialPlans $Identity
	$state = Read-LyncState
	$state.VoiceNormalizationRules = @($state.VoiceNormalizationRules | Where-Object { $_ -and $_.Identity -notlike "$($Identity -replace '^Tag:')/*" })
	Save-LyncState $state
}

function Set-CsClientPolicy([string]$Identity, [ValidateSet('NoPhoto', 'PhotosFromADOnly', 'AllPhotos')][string]$DisplayPhoto) {
	Write-LyncItem ClientPolicies $PSBoundParameters $false
}

function New-CsEdgeDomainPattern([string]$Domain) { [pscustomobject]@{ Domain = $Domain } }
function New-CsEdgeAllowList([object[]]$AllowedDomain) { [pscustomobject]@{ AllowedDomain = $AllowedDomain } }
function New-CsEdgeAllowAllKnownDomains { [pscustomobject]@{ AllowAllKnownDomains = $true } }

function Set-CsTenantFederationConfiguration([guid]$Tenant, [bool]$AllowFederatedUsers, [object]$AllowedDomains, [object[]]$BlockedDomains) {
	if (-not ((Read-LyncState).OrganizationalUnits | Where-Object { $_.'msRTCSIP-TenantId' -eq "$Tenant" })) { throw "Tenant `"$Tenant`" does not exist." }
	$values = @{} + $PSBoundParameters
	$values.Remove('Tenant')
	$values.Identity = "Tenant:$Tenant"
	Write-LyncItem TenantFederationConfigurations $values $false
}

function Remove-CsTenantFederationConfiguration([guid]$Tenant) {
	if (Get-LyncItem TenantFederationConfigurations "Tenant:$Tenant") { Remove-LyncItem TenantFederationConfigurations "Tenant:$Tenant" }
}

function New-CsSimpleUrlEntry([string]$Url) { [pscustomobject]@{ Url = $Url } }
function New-CsSimpleUrl([string]$Component, [string]$Domain, [object[]]$SimpleUrlEntry, [string]$ActiveUrl) {
	[pscustomobject]@{ Component = $Component; Domain = $Domain; SimpleUrlEntry = $SimpleUrlEntry; ActiveUrl = $ActiveUrl }
}
# -SimpleUrl takes @{ Replace = <simple URLs> }.
function Set-CsSimpleUrlConfiguration([string]$Identity, [hashtable]$SimpleUrl) {
	Write-LyncItem SimpleUrlConfigurations @{ Identity = $Identity; SimpleUrl = @($SimpleUrl.Replace) } $false
}
function Remove-CsSimpleUrlConfiguration([string]$Identity) { Remove-LyncItem SimpleUrlConfigurations $Identity }

#endregion

#region Active Directory cmdlets

function Get-ADDomain([string]$Server) {
	$dc = (Read-LyncState).DomainControllers | Where-Object HostName -eq $Server
	if (-not $dc) { throw "Unable to contact the server $Server." }
	[pscustomobject]@{ DNSRoot = $dc.Domain; DistinguishedName = 'DC=' + ($dc.Domain -replace '\.', ',DC=') }
}

# -LDAPFilter takes one "(<attribute>=<value>)" condition.
function Get-ADOrganizationalUnit([string]$LDAPFilter, [string]$Server) {
	if ($LDAPFilter -notmatch '^\((.+?)=(.*)\)$') { throw "Unsupported filter: $LDAPFilter" }
	$name, $value = $Matches[1], $Matches[2]
	foreach ($ou in (Read-LyncState).OrganizationalUnits) { if ($ou[$name] -eq $value) { [pscustomobject]$ou } }
}

function New-ADOrganizationalUnit([string]$Name, [string]$Path, [hashtable]$OtherAttributes, [string]$Server) {
	$state = Read-LyncState
	$dn = "OU=$Name,$Path"
	if ($state.OrganizationalUnits | Where-Object DistinguishedName -eq $dn) { throw "An attempt was made to add an object to the directory with a name that is already in use: $dn" }
	$state.OrganizationalUnits = @($state.OrganizationalUnits | Where-Object { $_ }) + (@{ Name = $Name; DistinguishedName = $dn } + $OtherAttributes)
	Save-LyncState $state
}

function Remove-ADOrganizationalUnit([string]$Identity, [switch]$Recursive, [switch]$Confirm) {
	$state = Read-LyncState
	if (-not ($state.OrganizationalUnits | Where-Object DistinguishedName -eq $Identity)) { throw "Cannot find an object with identity: '$Identity'." }
	$state.OrganizationalUnits = @($state.OrganizationalUnits | Where-Object DistinguishedName -ne $Identity)
	Save-LyncState $state
}

#endregion

foreach ($kind in 'ConferencingPolicy', 'VoicePolicy') { Set-Item "function:New-Cs$kind" (Get-Item "function:Set-Cs$kind").ScriptBlock }
