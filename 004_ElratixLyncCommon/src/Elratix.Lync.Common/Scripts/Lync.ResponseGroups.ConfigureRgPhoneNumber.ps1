# Sets the line URI lineURI ("": none) and, when given, the name Name of the response-group workflow Identity.
$wf = Get-CsRgsWorkflow -Identity $ExecData.Identity
if ($ExecData.Name) { $wf.Name = $ExecData.Name }
$wf.LineUri = $ExecData.lineURI
Set-CsRgsWorkflow -Instance $wf
