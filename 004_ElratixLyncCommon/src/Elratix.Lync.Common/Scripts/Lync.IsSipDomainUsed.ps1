# Returns whether a Lync user still has a SIP address in $ExecData.sipDomain.
$used = Get-CsUser -DomainController $ExecData.preferredDomainController | Where-Object { $_.SipAddress -like "*@$($ExecData.sipDomain)" }
$ExecData.Out.Return([bool]$used)
