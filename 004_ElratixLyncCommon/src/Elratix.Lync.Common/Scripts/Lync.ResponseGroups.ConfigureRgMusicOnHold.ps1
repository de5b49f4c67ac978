# Gives the response-group workflow Identity the custom music on hold RgAudioFile (AudioFile XML; none: the default music);
# returns the unique name of the audio file it holds.
$wf = Get-CsRgsWorkflow -Identity $ExecData.Identity
$wf.CustomMusicOnHoldFile = if ($ExecData.RgAudioFile) { Get-RgAudioFile $ExecData.RgAudioFile }
Set-CsRgsWorkflow -Instance $wf
$moh = (Get-CsRgsWorkflow -Identity $ExecData.Identity).CustomMusicOnHoldFile
if ($moh) { $ExecData.Out.Return("$($moh.UniqueName)") }
