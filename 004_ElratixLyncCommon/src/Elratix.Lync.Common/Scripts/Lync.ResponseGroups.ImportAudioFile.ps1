# Imports the audio file FilePath, named Name, into the response-group service RgsIdentity; returns its unique name.
$file = Import-CsRgsAudioFile -Identity $ExecData.RgsIdentity -FileName $ExecData.Name -Content ([IO.File]::ReadAllBytes($ExecData.FilePath))
$ExecData.Out.Return("$($file.UniqueName)")
