# Sets the Enterprise Voice state, line URI and voice policy of the Lync user whose login is $ExecData.user.
# A missing user is an error unless okIfNotExists (the line URI is being cleared).
$dc = $ExecData.preferredDomainController
$u = Get-CsUser -Identity $ExecData.user -DomainController $dc -ErrorAction $(if ($ExecData.okIfNotExists) { 'SilentlyContinue' } else { 'Stop' })
if (-not $u) { return }
Set-CsUser -Identity $u.Identity -EnterpriseVoiceEnabled ($ExecData.telephonyType -eq 'EnterpriseVoice') -LineURI $ExecData.lineURI -DomainController $dc
if ($ExecData.ContainsKey('VoicePolicyName')) { Grant-CsVoicePolicy -Identity $u.Identity -PolicyName $ExecData.VoicePolicyName -DomainController $dc }
