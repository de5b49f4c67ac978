# Common module of the Lync scripts: opens the remote session to the Lync pool that $session describes and imports its cmdlets.

# Credential of $login ("domain\login" when a domain is given and the login does not name one).
function New-LyncCredential([string]$login, [string]$password, [string]$domain) {
	if ($domain -and $login -notmatch '[\\@]') { $login = "$domain\$login" }
	New-Object PSCredential($login, (ConvertTo-SecureString $password -AsPlainText -Force))
}

# Response-group call action of an RgActionType name (Unknown and Disconnect end the call), to $target, after $prompt.
function New-RgCallAction([string]$action, [string]$target, $prompt) {
	$a = @{ TargetSip = 'TransferToUri'; User = 'TransferToUri'; Voicemail = 'TransferToVoicemailUri'; TransferToPSTN = 'TransferToPSTN'; TargetQueue = 'TransferToQueue' }[$action]
	if (-not $a) { New-CsRgsCallAction -Action Terminate -Prompt $prompt }
	elseif ($a -eq 'TransferToQueue') { New-CsRgsCallAction -Action $a -QueueID $target -Prompt $prompt }
	else { New-CsRgsCallAction -Action $a -Uri $target -Prompt $prompt }
}

# The audio file that an <AudioFile OriginalFileName=".." UniqueName=".." /> element names.
function Get-RgAudioFile([string]$xml) {
	$a = ([xml]$xml).DocumentElement
	[pscustomobject]@{ OriginalFileName = $a.OriginalFileName; UniqueName = $a.UniqueName }
}

# Prompt of an RgMessage: its audio file (type File) or its text to speech; none without a message.
function New-RgPrompt($message) {
	if (-not $message) { return }
	if ($message.MessageType -eq 'File') { New-CsRgsPrompt -AudioFilePrompt (Get-RgAudioFile $message.Message) } else { New-CsRgsPrompt -TextToSpeechPrompt $message.Message }
}

# Sets the overflow (IRgOverflow: Count calls, Candidate, Action, Target) or the timeout (IRgTimeout: Timeout seconds, Action, Target)
# of a response-group queue; none clears it.
function Set-RgQueueOverflow($queue, $overflow) {
	$queue.OverflowThreshold = $queue.OverflowCandidate = $queue.OverflowAction = $null
	if ($overflow) { $queue.OverflowThreshold = $overflow.Count; $queue.OverflowCandidate = "$($overflow.Candidate)"; $queue.OverflowAction = New-RgCallAction $overflow.Action $overflow.Target }
}

function Set-RgQueueTimeout($queue, $timeout) {
	$queue.TimeoutThreshold = $queue.TimeoutAction = $null
	if ($timeout) { $queue.TimeoutThreshold = $timeout.Timeout; $queue.TimeoutAction = New-RgCallAction $timeout.Action $timeout.Target }
}

# Connects once: a session whose imported module is still loaded is kept; $session.Disconnect() closes it.
function Connect-LyncSession {
	if ($session._session -and (Get-Module | Where-Object { $session._importedModules -contains $_.Name })) { return }
	$session.Disconnect()
	$session._session = New-PSSession -ConnectionUri "https://$($session._server)/OcsPowershell" -Credential (New-LyncCredential $session._login $session._password)
	[void]$session._importedModules.Add((Import-PSSession $session._session).Name)
}

# Switches federation on or off for the tenant $tenant; $domains (IFederatedDomains) gives the allowed or blocked domains.
function Set-LyncTenantFederation([string]$tenant, [bool]$enable, $domains) {
	$p = @{ Tenant = $tenant; AllowFederatedUsers = $enable }
	if ($domains) {
		$p.AllowedDomains = if ($domains.ActiveDomainList -match '^Allow') {
			New-CsEdgeAllowList -AllowedDomain @($domains.AllowedDomains | ForEach-Object { New-CsEdgeDomainPattern -Domain $_ })
		} else { New-CsEdgeAllowAllKnownDomains }
		$p.BlockedDomains = @(if ($domains.ActiveDomainList -match '^Block') { $domains.BlockedDomains | ForEach-Object { New-CsEdgeDomainPattern -Domain $_ } })
	}
	Set-CsTenantFederationConfiguration @p
}

if ($session) { Connect-LyncSession }
