# Returns "" when a response-group workflow of the pool poolFQDN is already called Name, else primaryURI or, when a workflow
# already has that URI, the first free "sip:<user>-<n>@<domain>".
if (Get-CsRgsWorkflow -Identity "service:ApplicationServer:$($ExecData.poolFQDN)" | Where-Object Name -eq $ExecData.Name) { $ExecData.Out.Return("") }
else {
	$taken = @(Get-CsRgsWorkflow).PrimaryUri
	$uri = $ExecData.primaryURI
	for ($n = 1; $taken -contains $uri; $n++) { $uri = $ExecData.primaryURI -replace '@', "-$n@" }
	$ExecData.Out.Return($uri)
}
