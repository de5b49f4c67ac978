# Removes the response-group hours of business Identity.
Remove-CsRgsHoursOfBusiness -Identity $ExecData.Identity
