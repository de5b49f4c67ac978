# Sets the dial-in simple URL ($ExecData.DialinUrl) of the tenant of the first of $ExecData.users that Lync knows.
$dc = $ExecData.preferredDomainController
$user = $ExecData.users | ForEach-Object { Get-CsUser -Identity $_ -DomainController $dc -ErrorAction SilentlyContinue } | Where-Object TenantId | Select-Object -First 1
if ($user) {
	$scope = "Tenant:$($user.TenantId)"
	$url = New-CsSimpleUrl -Component Dialin -Domain * -SimpleUrlEntry (New-CsSimpleUrlEntry -Url $ExecData.DialinUrl) -ActiveUrl $ExecData.DialinUrl
	$urls = @((Get-CsSimpleUrlConfiguration | Where-Object Identity -eq $scope).SimpleUrl | Where-Object { $_ -and $_.Component -ne "Dialin" }) + $url
	Set-CsSimpleUrlConfiguration -Identity $scope -SimpleUrl @{ Replace = $urls }
}
