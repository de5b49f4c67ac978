# Returns whether poolFQDN names a pool of the Lync topology.
$ExecData.Out.Return([bool](Get-CsPool | Where-Object { $_.Fqdn -eq $ExecData.poolFQDN }))
