# Switches federation on or off ($ExecData.EnableFederation, with $ExecData.FederatedDomains when on) for the tenant of the
# first of $ExecData.users that Lync knows. Returns whether there was one: the tenant is then done.
$dc = $ExecData.preferredDomainController
$user = $ExecData.users | ForEach-Object { Get-CsUser -Identity $_ -DomainController $dc -ErrorAction SilentlyContinue } | Where-Object TenantId | Select-Object -First 1
if ($user) { Set-LyncTenantFederation $user.TenantId $ExecData.EnableFederation $ExecData.FederatedDomains }
$ExecData.Out.Return([bool]$user)
