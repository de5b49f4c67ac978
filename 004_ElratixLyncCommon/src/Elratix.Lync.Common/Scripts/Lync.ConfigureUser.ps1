# Configures the Lync user of the AD user $ExecData.user (DN): its SIP address, state, the dial plan of its organization
# and the policies of its profile. Returns no program to start.
$dc = $ExecData.preferredDomainController
$id = $ExecData.user
$u = Get-CsUser -Identity $id -DomainController $dc -ErrorAction SilentlyContinue
if (-not $u) { Enable-CsUser -Identity $id -RegistrarPool $ExecData.poolFQDN -SipAddress $ExecData.primaryURI -DomainController $dc }
elseif ($u.SipAddress -ne $ExecData.primaryURI) { Set-CsUser -Identity $id -SipAddress $ExecData.primaryURI -DomainController $dc }
if ($ExecData.ContainsKey('enabled')) { Set-CsUser -Identity $id -Enabled $ExecData.enabled -DomainController $dc }
Grant-CsDialPlan -Identity $id -PolicyName $ExecData.organizationId -DomainController $dc
Grant-CsConferencingPolicy -Identity $id -PolicyName $ExecData.conferencingPolicy -DomainController $dc
Grant-CsArchivingPolicy -Identity $id -PolicyName $(if ($ExecData.archiveInternalCommunications) { $ArchivingPolicyName }) -DomainController $dc
