# Sets the overflow RgsOverflow (none: no overflow) of the response-group queue RgsQueueId.
$queue = Get-CsRgsQueue -Identity $ExecData.RgsQueueId
Set-RgQueueOverflow $queue $ExecData.RgsOverflow
Set-CsRgsQueue -Instance $queue
