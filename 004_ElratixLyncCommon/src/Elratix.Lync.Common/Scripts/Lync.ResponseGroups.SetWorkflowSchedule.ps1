# Gives the response-group workflow Identity the hours of business RgsScheduleId in the time zone TimeZone and, out of them, the action
# RgsNonBusinessHoursAction (IRgPromptAction: Action, Target, Message; none: the call ends). Returns the audio file of its message, if any.
$wf = Get-CsRgsWorkflow -Identity $ExecData.Identity
$nbh = $ExecData.RgsNonBusinessHoursAction
$wf.BusinessHoursID = $ExecData.RgsScheduleId
$wf.TimeZone = $ExecData.TimeZone
$wf.NonBusinessHoursAction = New-RgCallAction $nbh.Action $nbh.Target (New-RgPrompt $nbh.Message)
Set-CsRgsWorkflow -Instance $wf
$audio = (Get-CsRgsWorkflow -Identity $ExecData.Identity).NonBusinessHoursAction.Prompt.AudioFilePrompt
if ($audio) { $ExecData.Out.Return("$($audio.UniqueName)") }
