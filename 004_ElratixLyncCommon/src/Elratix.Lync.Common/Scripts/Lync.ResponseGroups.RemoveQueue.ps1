# Removes the response-group queue RgsQueueId and its agent group RgsAgentGroupId.
Remove-CsRgsQueue -Identity $ExecData.RgsQueueId
Remove-CsRgsAgentGroup -Identity $ExecData.RgsAgentGroupId
