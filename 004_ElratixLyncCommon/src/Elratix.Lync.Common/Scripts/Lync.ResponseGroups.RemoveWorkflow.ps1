# Removes the response-group workflow Identity.
Remove-CsRgsWorkflow -Identity $ExecData.Identity
