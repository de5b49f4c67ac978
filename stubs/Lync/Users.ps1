# Stand-in for Lync Server 2013 users and their Active Directory accounts (dot-sourced by Lync.psm1).
# State: "Users" holds the AD accounts (seeded as Lync.psm1 shows); a Lync-enabled account also has SipAddress,
# RegistrarPool, Enabled, EnterpriseVoiceEnabled, LineURI, HostedVoiceMail (seed it: the user has a voice mail) and
# one key per granted policy (ConferencingPolicy, VoicePolicy, DialPlan, ArchivingPolicy);
# other AD attributes (msRTCSIP-TenantId) are kept under their names. A policy is granted only if its list
# (ConferencingPolicies, VoicePolicies, DialPlans, ArchivingPolicies) has "Tag:<name>" or
# "<name>" as Identity. "VoiceNormalizationRules": [ { "Identity": "<dial plan>/<name>", "Pattern", "Translation" } ].

$LyncUserKeys = 'SipAddress', 'RegistrarPool', 'Enabled', 'EnterpriseVoiceEnabled', 'LineURI', 'ConferencingPolicy', 'VoicePolicy', 'DialPlan', 'ArchivingPolicy'

# The account that $identity names (DN, user principal name or SIP address), or $null.
function Find-LyncUser($state, [string]$identity) {
	if ($identity) { $state.Users | Where-Object { $identity -in $_.DistinguishedName, $_.UserPrincipalName, $_.SipAddress } | Select-Object -First 1 }
}

function Get-LyncUserOrThrow($state, [string]$identity) {
	$u = Find-LyncUser $state $identity
	if (-not $u) { throw "Management object not found for identity `"$identity`"." }
	$u
}

function ConvertTo-LyncUser($u) {
	$o = [pscustomobject]$u
	$o | Add-Member Identity $u.DistinguishedName -PassThru | Add-Member TenantId $u.'msRTCSIP-TenantId' -PassThru
}

#region Lync cmdlets (through the session)

function Get-CsUser {
	[CmdletBinding()] param([string]$Identity, [string]$DomainController)
	$users = (Read-LyncState).Users | Where-Object SipAddress
	if ($PSBoundParameters.ContainsKey('Identity')) {
		$users = Find-LyncUser @{ Users = $users } $Identity
		if (-not $users) { Write-Error "Management object not found for identity `"$Identity`"."; return }
	}
	foreach ($u in $users) { ConvertTo-LyncUser $u }
}

function Enable-CsUser([string]$Identity, [string]$RegistrarPool, [string]$SipAddress, [string]$DomainController) {
	$state = Read-LyncState
	$u = Find-LyncUser $state $Identity
	if (-not $u) { throw "Cannot find an Active Directory account for identity `"$Identity`"." }
	if ($u.SipAddress) { throw "User `"$Identity`" is already enabled for Lync Server." }
	if (-not ($state.Pools | Where-Object Fqdn -eq $RegistrarPool)) { throw "Pool `"$RegistrarPool`" does not exist." }
	if (Find-LyncUser $state $SipAddress) { throw "SIP address `"$SipAddress`" is already in use." }
	$u.SipAddress = $SipAddress; $u.RegistrarPool = $RegistrarPool; $u.Enabled = $true; $u.EnterpriseVoiceEnabled = $false
	Save-LyncState $state
}

function Set-CsUser([string]$Identity, [object]$Enabled, [string]$SipAddress, [object]$EnterpriseVoiceEnabled, [string]$LineURI, [string]$DomainController) {
	$state = Read-LyncState
	$u = Get-LyncUserOrThrow @{ Users = $state.Users | Where-Object SipAddress } $Identity
	foreach ($k in $PSBoundParameters.Keys | Where-Object { $_ -in $LyncUserKeys }) { $u[$k] = $PSBoundParameters[$k] }
	Save-LyncState $state
}

function Disable-CsUser([string]$Identity, [string]$DomainController) {
	$state = Read-LyncState
	$u = Get-LyncUserOrThrow @{ Users = $state.Users | Where-Object SipAddress } $Identity
	foreach ($k in $LyncUserKeys) { $u.Remove($k) }
	Save-LyncState $state
}

function Grant-LyncPolicy([string]$kind, [string]$identity, [string]$policyName) {
	$state = Read-LyncState
	$u = Get-LyncUserOrThrow @{ Users = $state.Users | Where-Object SipAddress } $identity
	if ($policyName -and -not ($state[($kind -replace 'y$', 'ie') + 's'] | Where-Object { $_.Identity -in "Tag:$policyName", $policyName })) {
		throw "Cannot get policy `"$policyName`" because it does not exist."
	}
	$u[$kind] = if ($policyName) { $policyName } else { $null }
	Save-LyncState $state
}

function Grant-CsConferencingPolicy([string]$Identity, [string]$PolicyName, [string]$DomainController) { Grant-LyncPolicy ConferencingPolicy $Identity $PolicyName }
function Grant-CsVoicePolicy([string]$Identity, [string]$PolicyName, [string]$DomainController) { Grant-LyncPolicy VoicePolicy $Identity $PolicyName }
function Grant-CsDialPlan([string]$Identity, [string]$PolicyName, [string]$DomainController) { Grant-LyncPolicy DialPlan $Identity $PolicyName }
function Grant-CsArchivingPolicy([string]$Identity, [string]$PolicyName, [string]$DomainController) { Grant-LyncPolicy ArchivingPolicy $Identity $PolicyName }

function Get-CsVoiceNormalizationRule {
	[CmdletBinding()] param([string]$Identity)
	$rule = (Read-LyncState).VoiceNormalizationRules | Where-Object Identity -eq $Identity
	if (-not $rule) { Write-Error "Management object not found for identity `"$Identity`"."; return }
	[pscustomobject]$rule
}

function New-CsVoiceNormalizationRule([string]$Identity, [string]$Pattern, [string]$Translation) {
	$state = Read-LyncState
	$plan = $Identity -replace '/[^/]*$'
	if (-not ($state.DialPlans | Where-Object { $_.Identity -in "Tag:$plan", $plan })) { throw "Dial plan `"$plan`" does not exist." }
	if ($state.VoiceNormalizationRules | Where-Object Identity -eq $Identity) { throw "Normalization rule `"$Identity`" already exists." }
	$state.VoiceNormalizationRules = @($state.VoiceNormalizationRules | Where-Object { $_ }) + @{ Identity = $Identity; Pattern = $Pattern; Translation = $Translation }
	Save-LyncState $state
}

function Set-CsVoiceNormalizationRule([string]$Identity, [string]$Pattern, [string]$Translation) {
	$state = Read-LyncState
	$rule = $state.VoiceNormalizationRules | Where-Object Identity -eq $Identity
	if (-not $rule) { throw "Management object not found for identity `"$Identity`"." }
	$rule.Pattern = $Pattern; $rule.Translation = $Translation
	Save-LyncState $state
}

function Remove-CsVoiceNormalizationRule([string]$Identity) {
	$state = Read-LyncState
	if (-not ($state.VoiceNormalizationRules | Where-Object Identity -eq $Identity)) { throw "Management object not found for identity `"$Identity`"." }
	$state.VoiceNormalizationRules = @($state.VoiceNormalizationRules | Where-Object Identity -ne $Identity)
	Save-LyncState $state
}

#endregion

#region Active Directory cmdlets

# -Filter takes one "<attribute> -eq '<value>'" condition.
function Get-ADUser([string]$Filter, [string]$Server) {
	if ($Filter -notmatch "^\s*(\S+)\s+-eq\s+'(.*)'\s*$") { throw "Unsupported filter: $Filter" }
	$name, $value = $Matches[1], $Matches[2]
	foreach ($u in (Read-LyncState).Users) { if ($u[$name] -eq $value) { [pscustomobject]$u } }
}

function Set-ADUser([string]$Identity, [string]$Server, [hashtable]$Replace, [string[]]$Clear) {
	$state = Read-LyncState
	$u = $state.Users | Where-Object DistinguishedName -eq $Identity
	if (-not $Identity -or -not $u) { throw "Cannot find an object with identity: '$Identity' under: '$Server'." }
	foreach ($k in $Clear) { $u.Remove($k) }
	foreach ($k in $Replace.Keys) { $u[$k] = $Replace[$k] }
	Save-LyncState $state
}

#endregion
