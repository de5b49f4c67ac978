# Configures the Lync tenant of the organization $ExecData.Identity (the tenant id). On create: the AD OU that carries the
# tenant, the organization's dial plan (named after it) granted to those of $ExecData.users that Lync knows. Always: the
# photo setting, global in Lync (the client policy).
$id = $ExecData.Identity
$dc = $ExecData.preferredDomainController
if ($ExecData.create) {
	if (-not (Get-ADOrganizationalUnit -LDAPFilter "(msRTCSIP-TenantId=$id)" -Server $dc)) {
		New-ADOrganizationalUnit -Name $id -Path (Get-ADDomain -Server $dc).DistinguishedName -OtherAttributes @{ "msRTCSIP-TenantId" = $id } -Server $dc
	}
	if (-not (Get-CsDialPlan -Identity $id -ErrorAction SilentlyContinue)) { New-CsDialPlan -Identity $id }
	foreach ($login in $ExecData.users) {
		$u = Get-CsUser -Identity $login -DomainController $dc -ErrorAction SilentlyContinue
		if ($u) { Grant-CsDialPlan -Identity $u.Identity -PolicyName $id -DomainController $dc }
	}
}
Set-CsClientPolicy -Identity Global -DisplayPhoto $(if ($ExecData.enablePhotosFromADOnly) { "PhotosFromADOnly" } else { "AllPhotos" })
