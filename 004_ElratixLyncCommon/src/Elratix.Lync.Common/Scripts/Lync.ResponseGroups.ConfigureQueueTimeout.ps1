# Sets the timeout RgsTimeout (none: no timeout) of the response-group queue RgsQueueId.
$queue = Get-CsRgsQueue -Identity $ExecData.RgsQueueId
Set-RgQueueTimeout $queue $ExecData.RgsTimeout
Set-CsRgsQueue -Instance $queue
