# Enables the AD user $ExecData.user (DN) for Lync on the pool of the session, with the SIP address of its login.
$dc = $ExecData.preferredDomainController
if (-not (Get-CsUser -Identity $ExecData.user -DomainController $dc -ErrorAction SilentlyContinue)) {
	Enable-CsUser -Identity $ExecData.user -RegistrarPool $session._server -SipAddress "sip:$($ExecData.upn)" -DomainController $dc
}
