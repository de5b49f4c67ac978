# Gives each organization of $ExecData.organizationsList its dial plan (named after it) and grants it to its tenant's Lync users.
$users = @(Get-CsUser)
foreach ($id in $ExecData.organizationsList) {
	if (-not (Get-CsDialPlan -Identity $id -ErrorAction SilentlyContinue)) { New-CsDialPlan -Identity $id }
	foreach ($u in $users | Where-Object TenantId -eq $id) { Grant-CsDialPlan -Identity $u.Identity -PolicyName $id }
}
