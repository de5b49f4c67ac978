# Adds the agents RgsAgents (SIP URIs) to the response-group agent group Identity.
$group = Get-CsRgsAgentGroup -Identity $ExecData.Identity
$group.AgentsByUri = @(@($group.AgentsByUri) + $ExecData.RgsAgents | Where-Object { $_ } | Select-Object -Unique)
Set-CsRgsAgentGroup -Instance $group
