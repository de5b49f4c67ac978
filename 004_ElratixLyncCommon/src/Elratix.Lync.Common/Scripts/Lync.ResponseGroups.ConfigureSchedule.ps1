# Creates (IsNew, in the response-group service RgsIdentity) or updates (RgsScheduleId) the hours of business Name: RgsBusinessDays
# (IRgBusinessDay: DayOfWeek, WorkTime and, with a break, WorkTime2) are open, the other days closed. A new one returns its identity.
$hours = @{ Name = $ExecData.Name; Description = $ExecData.Description }
foreach ($d in [DayOfWeek].GetEnumNames()) { $hours["${d}Hours1"] = $hours["${d}Hours2"] = $null }
foreach ($day in $ExecData.RgsBusinessDays) {
	$i = 0
	foreach ($t in $day.WorkTime, $day.WorkTime2) {
		$i++
		if ($t) { $hours["$($day.DayOfWeek)Hours$i"] = New-CsRgsTimeRange -Name "$($day.DayOfWeek) $i" -OpenTime $t.Start -CloseTime $t.End }
	}
}
if ($ExecData.IsNew) { $ExecData.Out.Return("$((New-CsRgsHoursOfBusiness -Parent $ExecData.RgsIdentity @hours).Identity)") }
else {
	$h = Get-CsRgsHoursOfBusiness -Identity $ExecData.RgsScheduleId
	foreach ($k in $hours.Keys) { $h.$k = $hours[$k] }
	Set-CsRgsHoursOfBusiness -Instance $h
}
