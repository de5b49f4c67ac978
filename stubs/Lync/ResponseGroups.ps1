# Stand-in for the Lync Server 2013 Response Group cmdlets (dot-sourced by Lync.psm1). Each pool of "Pools" has one
# response-group service "service:ApplicationServer:<pool fqdn>"; its items are named "<service>/<guid>", their names are
# unique in the service, and the state file keeps them under:
#   "RgsAgentGroups": [ { "Identity", "Name", "Description", "AgentAlertTime", "ParticipationPolicy", "RoutingMethod", "AgentsByUri": [ "sip:..." ] } ]
#   "RgsQueues": [ { "Identity", "Name", "Description", "AgentGroupIDList": [], "OverflowThreshold", "OverflowCandidate", "OverflowAction", "TimeoutThreshold", "TimeoutAction" } ]
#   "RgsHoursOfBusiness": [ { "Identity", "Name", "Description", "MondayHours1": { "Name", "OpenTime": "08:00:00", "CloseTime": "17:00:00" }, "MondayHours2", ... "SundayHours2" } ]
#   "RgsWorkflows": [ { "Identity", "Name", "Description", "PrimaryUri", "LineUri", "Active", "Anonymous", "Language", "TimeZone", "DefaultAction",
#                       "BusinessHoursID", "NonBusinessHoursAction", "CustomMusicOnHoldFile" } ]
#   "RgsAudioFiles": [ { "Parent": "<service>", "OriginalFileName", "UniqueName", "Size", "Workflow": "<the workflow that holds it; null until one does>" } ]
# A call action is { "Action", "Uri", "QueueID", "Question", "Prompt" }, a prompt { "TextToSpeechPrompt", "AudioFilePrompt": { "OriginalFileName", "UniqueName" } },
# a question { "Name", "Prompt", "AnswerList": [ { "Name", "Action", "DtmfResponse", "VoiceResponseList" } ], "NoAnswerPrompt", "InvalidAnswerPrompt" }.
# A shared (not custom) schedule is seeded as an entry of "RgsHoursOfBusiness". Saving a workflow checks the queues and hours of
# business it names, gives it the audio files its prompts name (one that another workflow holds is copied under a new unique name)
# and keeps its contact in "Users" (the AD): { "DistinguishedName": "CN=<guid>,CN=Application Contacts,...", "SipAddress": its primary URI }.

function Assert-RgsService($state, [string]$service) {
	if (-not ($state.Pools | Where-Object { "service:ApplicationServer:$($_.Fqdn)" -eq $service })) { throw "Response group service `"$service`" not found." }
}

function Get-RgsContactDn([string]$workflow) { "CN=$($workflow -replace '^.*/'),CN=Application Contacts,CN=RTC Service,CN=Services,CN=Configuration" }

function New-RgsAudioName([string]$fileName) { "$([guid]::NewGuid())$([IO.Path]::GetExtension($fileName))" }

# The items of $list named $identity, or all those of the service $identity (all items without it).
function Get-RgsItem([string]$list, [string]$identity) {
	$items = (Read-LyncState)[$list] | Where-Object { $_ -and (-not $identity -or $_.Identity -eq $identity -or $_.Identity -like "$identity/*") }
	if ($identity -like '*/*' -and -not $items) { Write-Error "Management object not found for identity `"$identity`"." }
	$items
}

function New-RgsItem([string]$list, $params) {
	$item = [ordered]@{ Identity = "$($params.Parent)/$([guid]::NewGuid())" }
	foreach ($k in @($params.Keys) -ne 'Parent') { $item[$k] = $params[$k] }
	Save-RgsItem $list $item -new
}

function Save-RgsItem([string]$list, $item, [switch]$new) {
	$state = Read-LyncState
	$item = $item | ConvertTo-Json -Depth 20 | ConvertFrom-Json -AsHashtable
	$service = $item.Identity -replace '/[^/]*$'
	Assert-RgsService $state $service
	$others = @($state[$list] | Where-Object { $_ -and $_.Identity -ne $item.Identity })
	if (-not $new -and $others.Count -eq @($state[$list] | Where-Object { $_ }).Count) { throw "Management object not found for identity `"$($item.Identity)`"." }
	if ($others | Where-Object { $_.Name -eq $item.Name -and $_.Identity -like "$service/*" }) { throw "`"$($item.Name)`" already exists in $service." }
	if ($list -eq 'RgsWorkflows') {
		if ($item.BusinessHoursID -and -not ($state.RgsHoursOfBusiness | Where-Object Identity -eq $item.BusinessHoursID)) { throw "Hours of business `"$($item.BusinessHoursID)`" not found." }
		$dn = Get-RgsContactDn $item.Identity
		if ($state.Users | Where-Object { $_.SipAddress -eq $item.PrimaryUri -and $_.DistinguishedName -ne $dn }) { throw "SIP address `"$($item.PrimaryUri)`" is already in use." }
		$contact = $state.Users | Where-Object DistinguishedName -eq $dn
		if (-not $contact) { $state.Users = @($state.Users) + ($contact = [ordered]@{ DistinguishedName = $dn }) }
		$contact.SipAddress = $item.PrimaryUri; $contact.DisplayName = $item.Name; $contact.LineURI = $item.LineUri
		Resolve-RgsReferences $state $item $item.Identity $service
	}
	$state[$list] = $others + $item
	Save-LyncState $state
	$item
}

# Checks the queues that $node (a workflow or a part of it) names and gives the workflow the audio files it names.
function Resolve-RgsReferences($state, $node, [string]$workflow, [string]$service) {
	if ($node -is [Collections.IList]) { foreach ($n in $node) { Resolve-RgsReferences $state $n $workflow $service } }
	if ($node -isnot [Collections.IDictionary]) { return }
	if ($node.QueueID -and -not ($state.RgsQueues | Where-Object Identity -eq $node.QueueID)) { throw "Queue `"$($node.QueueID)`" not found." }
	if ($node.Contains('UniqueName')) {
		$file = $state.RgsAudioFiles | Where-Object { $_.UniqueName -eq $node.UniqueName -and $_.Parent -eq $service }
		if (-not $file) { throw "Audio file `"$($node.UniqueName)`" not found in $service." }
		if (-not $file.Workflow) { $file.Workflow = $workflow }
		elseif ($file.Workflow -ne $workflow) {
			$node.UniqueName = New-RgsAudioName $file.OriginalFileName
			$state.RgsAudioFiles += [ordered]@{ Parent = $service; OriginalFileName = $file.OriginalFileName; UniqueName = $node.UniqueName; Size = $file.Size; Workflow = $workflow }
		}
	}
	foreach ($v in @($node.Values)) { Resolve-RgsReferences $state $v $workflow $service }
}

function Remove-RgsItem([string]$list, [string]$identity) {
	$state = Read-LyncState
	$state[$list] = @($state[$list] | Where-Object { $_ -and $_.Identity -ne $identity })
	if ($list -eq 'RgsWorkflows') {
		$state.Users = @($state.Users | Where-Object DistinguishedName -ne (Get-RgsContactDn $identity))
		$state.RgsAudioFiles = @($state.RgsAudioFiles | Where-Object { $_ -and $_.Workflow -ne $identity })
	}
	Save-LyncState $state
}

#region Lync cmdlets (through the session)

function Get-CsRgsConfiguration {
	[CmdletBinding()] param([string]$Identity)
	if ((Read-LyncState).Pools | Where-Object { "service:ApplicationServer:$($_.Fqdn)" -eq $Identity }) { [pscustomobject]@{ Identity = $Identity } }
	else { Write-Error "Response group service `"$Identity`" not found." }
}

function New-CsRgsAgentGroup([string]$Parent, [string]$Name, [string]$Description, [int]$AgentAlertTime, [ValidateSet('Informal', 'Formal')][string]$ParticipationPolicy,
	[ValidateSet('Attendant', 'Parallel', 'RoundRobin', 'Serial', 'LongestIdle')][string]$RoutingMethod) { New-RgsItem RgsAgentGroups $PSBoundParameters }
function Get-CsRgsAgentGroup { [CmdletBinding()] param([string]$Identity) Get-RgsItem RgsAgentGroups $Identity }
function Set-CsRgsAgentGroup($Instance) { [void](Save-RgsItem RgsAgentGroups $Instance) }
function Remove-CsRgsAgentGroup([string]$Identity) { Remove-RgsItem RgsAgentGroups $Identity }

function New-CsRgsQueue([string]$Parent, [string]$Name, [string]$Description, [string[]]$AgentGroupIDList, $OverflowThreshold, $OverflowCandidate, $OverflowAction,
	$TimeoutThreshold, $TimeoutAction) { New-RgsItem RgsQueues $PSBoundParameters }
function Get-CsRgsQueue { [CmdletBinding()] param([string]$Identity) Get-RgsItem RgsQueues $Identity }
function Set-CsRgsQueue($Instance) { [void](Save-RgsItem RgsQueues $Instance) }
function Remove-CsRgsQueue([string]$Identity) { Remove-RgsItem RgsQueues $Identity }

function New-CsRgsHoursOfBusiness([string]$Parent, [string]$Name, [string]$Description, $MondayHours1, $MondayHours2, $TuesdayHours1, $TuesdayHours2, $WednesdayHours1,
	$WednesdayHours2, $ThursdayHours1, $ThursdayHours2, $FridayHours1, $FridayHours2, $SaturdayHours1, $SaturdayHours2, $SundayHours1, $SundayHours2) {
	New-RgsItem RgsHoursOfBusiness $PSBoundParameters
}
function Get-CsRgsHoursOfBusiness { [CmdletBinding()] param([string]$Identity) Get-RgsItem RgsHoursOfBusiness $Identity }
function Set-CsRgsHoursOfBusiness($Instance) { [void](Save-RgsItem RgsHoursOfBusiness $Instance) }
function Remove-CsRgsHoursOfBusiness([string]$Identity) { Remove-RgsItem RgsHoursOfBusiness $Identity }

function New-CsRgsWorkflow([string]$Parent, [string]$Name, [string]$Description, [string]$PrimaryUri, [string]$LineUri, [bool]$Active, [bool]$Anonymous, [string]$Language,
	[string]$TimeZone, $DefaultAction, [string]$BusinessHoursID, $NonBusinessHoursAction, $CustomMusicOnHoldFile) { New-RgsItem RgsWorkflows $PSBoundParameters }
function Get-CsRgsWorkflow { [CmdletBinding()] param([string]$Identity) Get-RgsItem RgsWorkflows $Identity }
function Set-CsRgsWorkflow($Instance) { [void](Save-RgsItem RgsWorkflows $Instance) }
function Remove-CsRgsWorkflow([string]$Identity) { Remove-RgsItem RgsWorkflows $Identity }

function New-CsRgsTimeRange([string]$Name, [timespan]$OpenTime, [timespan]$CloseTime) {
	if ($OpenTime -ge $CloseTime) { throw "The time range `"$Name`" must open before it closes." }
	[pscustomobject]@{ Name = $Name; OpenTime = "$OpenTime"; CloseTime = "$CloseTime" }
}

function New-CsRgsCallAction([ValidateSet('Terminate', 'TransferToQueue', 'TransferToQuestion', 'TransferToUri', 'TransferToVoicemailUri', 'TransferToPSTN')][string]$Action,
	[string]$Uri, [string]$QueueID, $Question, $Prompt) {
	$need = @{ TransferToQueue = 'QueueID'; TransferToQuestion = 'Question'; TransferToUri = 'Uri'; TransferToVoicemailUri = 'Uri'; TransferToPSTN = 'Uri' }[$Action]
	if ($need -and -not (Get-Variable $need -ValueOnly)) { throw "The call action $Action needs a $need." }
	[pscustomobject]@{ Action = $Action; Uri = $Uri; QueueID = $QueueID; Question = $Question; Prompt = $Prompt }
}

function New-CsRgsPrompt([string]$TextToSpeechPrompt, $AudioFilePrompt) { [pscustomobject]@{ TextToSpeechPrompt = $TextToSpeechPrompt; AudioFilePrompt = $AudioFilePrompt } }

function New-CsRgsQuestion([string]$Name, $Prompt, $AnswerList, $NoAnswerPrompt, $InvalidAnswerPrompt) {
	[pscustomobject]@{ Name = $Name; Prompt = $Prompt; AnswerList = @($AnswerList); NoAnswerPrompt = $NoAnswerPrompt; InvalidAnswerPrompt = $InvalidAnswerPrompt }
}

function New-CsRgsAnswer([string]$Name, $Action, [string]$DtmfResponse, [string[]]$VoiceResponseList) {
	[pscustomobject]@{ Name = $Name; Action = $Action; DtmfResponse = $DtmfResponse; VoiceResponseList = $VoiceResponseList }
}

function Import-CsRgsAudioFile([string]$Identity, [string]$FileName, [byte[]]$Content) {
	$state = Read-LyncState
	Assert-RgsService $state $Identity
	$file = [ordered]@{ Parent = $Identity; OriginalFileName = $FileName; UniqueName = New-RgsAudioName $FileName; Size = $Content.Length; Workflow = $null }
	$state.RgsAudioFiles = @($state.RgsAudioFiles | Where-Object { $_ }) + $file
	Save-LyncState $state
	[pscustomobject]@{ OriginalFileName = $FileName; UniqueName = $file.UniqueName }
}

#endregion
