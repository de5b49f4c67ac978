# Removes the agents RgsAgents (SIP URIs) from the response-group agent group Identity.
$group = Get-CsRgsAgentGroup -Identity $ExecData.Identity
$group.AgentsByUri = @($group.AgentsByUri | Where-Object { $ExecData.RgsAgents -notcontains $_ })
Set-CsRgsAgentGroup -Instance $group
