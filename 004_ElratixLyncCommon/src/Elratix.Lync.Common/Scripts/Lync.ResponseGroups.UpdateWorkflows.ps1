# Activates or deactivates ($ExecData.active) those of the Response Group workflows $ExecData.workflows that exist.
foreach ($id in $ExecData.workflows) {
	$wf = Get-CsRgsWorkflow -Identity $id -ErrorAction SilentlyContinue
	if ($wf) { $wf.Active = $ExecData.active; Set-CsRgsWorkflow -Instance $wf }
}
