# Returns whether no simple URL of the topology is already https://<baseMeetDomain> or https://<baseMeetDomain>/Meet.
$taken = "https://$($ExecData.baseMeetDomain)", "https://$($ExecData.baseMeetDomain)/Meet"
$urls = foreach ($c in Get-CsSimpleUrlConfiguration) { foreach ($u in $c.SimpleUrl) { $u.ActiveUrl.TrimEnd('/') } }
$ExecData.Out.Return(-not ($urls | Where-Object { $taken -contains $_ }))
