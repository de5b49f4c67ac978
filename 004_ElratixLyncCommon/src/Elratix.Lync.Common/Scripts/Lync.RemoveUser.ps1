# Removes the Lync user of the service user (found by its DN, else by its SIP address $ExecData.primaryURI) and its
# organization. A missing user is no error when okIfNotExists.
$dc = $ExecData.preferredDomainController
$id = if ($ExecData.user) { $ExecData.user } else { $ExecData.primaryURI }
$u = Get-CsUser -Identity $id -DomainController $dc -ErrorAction $(if ($ExecData.okIfNotExists) { 'SilentlyContinue' } else { 'Stop' })
if (-not $u) { return }
Disable-CsUser -Identity $u.Identity -DomainController $dc
Set-ADUser -Identity $u.Identity -Server $dc -Clear msRTCSIP-TenantId
