# Creates (IsNew, in the response-group service RgsIdentity) or updates (RgsQueueId, RgsAgentGroupId) a queue and its agent group,
# both called Name; a new one returns the identities of the queue and of the agent group.
$group = @{ Name = $ExecData.Name; Description = $ExecData.Description; AgentAlertTime = $ExecData.RgsAgentAlertTime
	ParticipationPolicy = $ExecData.RgsAgentParticipationPolicy; RoutingMethod = $ExecData.RgsRoutingMethod }
$queue = @{ Name = $ExecData.Name; Description = $ExecData.Description }
Set-RgQueueOverflow $queue $ExecData.RgsOverflow
Set-RgQueueTimeout $queue $ExecData.RgsTimeout
if ($ExecData.IsNew) {
	$g = New-CsRgsAgentGroup -Parent $ExecData.RgsIdentity @group
	$q = New-CsRgsQueue -Parent $ExecData.RgsIdentity -AgentGroupIDList $g.Identity @queue
	$ExecData.Out.Return("$($q.Identity)", "$($g.Identity)")
}
else {
	$g = Get-CsRgsAgentGroup -Identity $ExecData.RgsAgentGroupId
	$q = Get-CsRgsQueue -Identity $ExecData.RgsQueueId
	foreach ($k in $group.Keys) { $g.$k = $group[$k] }
	foreach ($k in $queue.Keys) { $q.$k = $queue[$k] }
	Set-CsRgsAgentGroup -Instance $g
	Set-CsRgsQueue -Instance $q
}
