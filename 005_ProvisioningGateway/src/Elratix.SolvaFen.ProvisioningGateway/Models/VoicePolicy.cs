/*
 * Read-only voice policy value: outside code cannot set its properties, so populated instances
 * come from VoiceGreetingPolicy, which builds a new policy on each read, carrying the greeting
 * default name, a fixed description and a null PSTN usage list.
 */
using System.Collections.Generic;
using Elratix.Lync.Common.Interfaces;

namespace Elratix.SolvaFen.ProvisioningGateway.Models
{
    public sealed class VoicePolicy : IVoicePolicy
    {
        internal const string GreetingDefaultPolicyName = "POA Voice Greeting Default Policy";

        public static VoicePolicy VoiceGreetingPolicy
        {
            get
            {
                return new VoicePolicy
                {
                    Name = GreetingDefaultPolicyName,
                    Description =
                        "This policy is assigned to Voice Greetings created by POA.",
                    PstnUsages = null
                };
            }
        }

        public string Name { get; private set; }
        public string Description { get; private set; }
        public IList<string> PstnUsages { get; private set; }
    }
}
