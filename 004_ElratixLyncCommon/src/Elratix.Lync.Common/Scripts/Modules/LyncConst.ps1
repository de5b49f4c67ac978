# Constants shared by the Lync scripts.

$DisabledConferencingPolicyName = "POA Disabled Conferencing Policy"
$VoiceGreetingDefaultPolicyName = "POA Voice Greeting Default Policy"
$ArchivingPolicyName = "POA Archiving Policy"
