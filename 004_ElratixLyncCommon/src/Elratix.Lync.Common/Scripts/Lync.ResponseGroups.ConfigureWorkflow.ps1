# Creates (IsNew, in the response-group service RgsIdentity) or updates (Identity) the workflow Name: a queue call (RgsWorkflowType
# QueueCall) is sent to the queue RgsQueueId, an IVR (Ivr) asks the question RgsMenu (IRgQuestion); RgsWelcomeMessage is played first,
# RgsMusicOnHold (AudioFile XML) is its custom music on hold and RgsScheduleId its hours of business. Returns its identity and
# the map of the audio files it was given to those it holds (the service copies a file that another workflow holds).
function New-RgQuestion($question) {
	$answers = foreach ($r in $question.Responses) {
		$action = if ($r.Action -eq 'Queue') { New-CsRgsCallAction -Action TransferToQueue -QueueID $r.QueueId }
			else { New-CsRgsCallAction -Action TransferToQuestion -Question (New-RgQuestion $r.Question) }
		New-CsRgsAnswer -Action $action -DtmfResponse $r.KeypadResponse -VoiceResponseList $r.VoiceResponses
	}
	New-CsRgsQuestion -Prompt (New-RgPrompt $question.Question) -AnswerList $answers -NoAnswerPrompt (New-RgPrompt $question.NoAnswer) `
		-InvalidAnswerPrompt (New-RgPrompt $question.InvalidAnswer)
}

# The unique names of the audio files that $values name, in order.
function Get-RgAudioNames($values) { [regex]::Matches((ConvertTo-Json @($values) -Depth 20 -Compress), '"UniqueName":"([^"]*)"') | ForEach-Object { $_.Groups[1].Value } }

$welcome = New-RgPrompt $ExecData.RgsWelcomeMessage
$action = if ($ExecData.RgsWorkflowType -eq 'Ivr') { New-CsRgsCallAction -Action TransferToQuestion -Question (New-RgQuestion $ExecData.RgsMenu) -Prompt $welcome }
	else { New-CsRgsCallAction -Action TransferToQueue -QueueID $ExecData.RgsQueueId -Prompt $welcome }
$settings = [ordered]@{ Name = $ExecData.Name; Description = $ExecData.Description; PrimaryUri = $ExecData.primaryURI; LineUri = $ExecData.lineURI
	Anonymous = $ExecData.RgsAgentAnonymity; Language = $ExecData.Language; TimeZone = $ExecData.TimeZone; DefaultAction = $action
	BusinessHoursID = $ExecData.RgsScheduleId; CustomMusicOnHoldFile = $(if ($ExecData.RgsMusicOnHold) { Get-RgAudioFile $ExecData.RgsMusicOnHold }) }
if ($ExecData.IsNew) { $wf = New-CsRgsWorkflow -Parent $ExecData.RgsIdentity -Active $true @settings }
else {
	$wf = Get-CsRgsWorkflow -Identity $ExecData.Identity
	foreach ($k in $settings.Keys) { $wf.$k = $settings[$k] }
	Set-CsRgsWorkflow -Instance $wf
	$wf = Get-CsRgsWorkflow -Identity $ExecData.Identity
}
$given = @(Get-RgAudioNames $settings.Values)
$held = @(Get-RgAudioNames @($settings.Keys | ForEach-Object { $wf.$_ }))
$map = @{}
for ($i = 0; $i -lt $given.Count; $i++) { if ($given[$i] -ne $held[$i]) { $map[$given[$i]] = $held[$i] } }
$ExecData.Out.Return("$($wf.Identity)", $map)
