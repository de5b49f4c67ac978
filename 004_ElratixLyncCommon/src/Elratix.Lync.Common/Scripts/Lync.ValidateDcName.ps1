# Returns whether preferredDomainController is a domain controller of windowsDomain that accepts login/password.
$dc = Get-LyncDomainController $ExecData.preferredDomainController $ExecData.windowsDomain $ExecData.login $ExecData.password
$ExecData.Out.Return([bool]($dc -and $dc.Domain -eq $ExecData.windowsDomain))
