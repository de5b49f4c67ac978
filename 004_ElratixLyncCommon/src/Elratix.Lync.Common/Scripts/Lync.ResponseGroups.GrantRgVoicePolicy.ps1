# Grants the voice policy VoicePolicyName to the contact of the response-group workflow whose primary URI is primaryURI.
Grant-CsVoicePolicy -Identity $ExecData.primaryURI -PolicyName $ExecData.VoicePolicyName -DomainController $ExecData.preferredDomainController
