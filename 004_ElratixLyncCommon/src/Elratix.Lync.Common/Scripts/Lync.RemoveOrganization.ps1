# Removes the Lync tenant of the organization $ExecData.Identity: its dial plan, federation and simple URL settings and its AD OU.
$id = $ExecData.Identity
if (Get-CsDialPlan -Identity $id -ErrorAction SilentlyContinue) { Remove-CsDialPlan -Identity $id }
Remove-CsTenantFederationConfiguration -Tenant $id
if (Get-CsSimpleUrlConfiguration | Where-Object Identity -eq "Tenant:$id") { Remove-CsSimpleUrlConfiguration -Identity "Tenant:$id" }
foreach ($ou in Get-ADOrganizationalUnit -LDAPFilter "(msRTCSIP-TenantId=$id)") { Remove-ADOrganizationalUnit -Identity $ou.DistinguishedName -Recursive -Confirm:$false }
