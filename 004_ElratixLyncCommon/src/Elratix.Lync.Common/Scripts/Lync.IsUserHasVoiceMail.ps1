# Returns whether the Lync user whose login is $ExecData.upn has a hosted voice mail.
$u = Get-CsUser -Identity $ExecData.upn -DomainController $ExecData.preferredDomainController -ErrorAction SilentlyContinue
$ExecData.Out.Return([bool]($u -and $u.HostedVoiceMail))
