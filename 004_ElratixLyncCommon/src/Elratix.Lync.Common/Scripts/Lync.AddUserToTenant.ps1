# Adds the AD user $ExecData.user (DN) to the Lync tenant of the OU it is in (see Lync.ConfigureOrganization): the user
# gets the tenant id, is enabled for Lync on the pool of the session with the SIP address of its login, and the tenant's
# federation is switched as the organization has it ($ExecData.EnableFederation, $ExecData.FederatedDomains).
$dc = $ExecData.preferredDomainController
$dn = $ExecData.user
$tenant = (Get-ADOrganizationalUnit -LDAPFilter "(DistinguishedName=$($dn -replace '^.+?(?<!\\),'))" -Server $dc).'msRTCSIP-TenantId'
if (-not $tenant) { throw "$dn is not in the OU of a Lync tenant." }
Set-ADUser -Identity $dn -Server $dc -Replace @{ 'msRTCSIP-TenantId' = $tenant }
if (-not (Get-CsUser -Identity $dn -DomainController $dc -ErrorAction SilentlyContinue)) {
	Enable-CsUser -Identity $dn -RegistrarPool $session._server -SipAddress "sip:$($ExecData.upn)" -DomainController $dc
}
Set-LyncTenantFederation $tenant $ExecData.EnableFederation $ExecData.FederatedDomains
