# Returns whether the Lync Server administrative tools (module Lync) are installed here.
$ExecData.Out.Return([bool](Get-Module -ListAvailable -Name Lync))
