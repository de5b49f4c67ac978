# Returns whether $ExecData.RgsIdentity names a Response Group service (service:ApplicationServer:<pool>).
$ExecData.Out.Return([bool](Get-CsRgsConfiguration -Identity $ExecData.RgsIdentity -ErrorAction SilentlyContinue))
