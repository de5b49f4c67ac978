/*
 * Presents a voice greeting as a response group schedule. The constructor rejects a null greeting
 * and a greeting without a schedule, naming the group in the error, so Days can read the
 * schedule's business hours without its own null check. Each property reads from the stored
 * greeting at the moment it is called, and Description is always null.
 */
using System;
using System.Collections.Generic;
using Elratix.APSCommon.WebApi;
using Elratix.Lync.Common.Interfaces.ResponseGroups;
using Elratix.SolvaFen.ProvisioningGateway.Resources;

namespace Elratix.SolvaFen.ProvisioningGateway.Models.ResponseGroups
{
    public class LyncSchedule : IRgSchedule
    {
        private readonly VoiceGreeting _voiceGreeting;

        public LyncSchedule(VoiceGreeting voiceGreeting)
        {
            if (voiceGreeting == null) throw new ArgumentNullException("voiceGreeting");
            if (voiceGreeting.Schedule == null)
            {
                throw new ParametrizedException(
                    LocalizableMessages.CallGroupNoSchedule,
                    new Dictionary<string, string>
                    {
                        {"groupName", voiceGreeting.Name}
                    });
            }
            _voiceGreeting = voiceGreeting;
        }

        public string Name { get { return _voiceGreeting.Name; } }
        public string Description { get { return null; } }
        public string Identity { get { return _voiceGreeting.ScheduleId; } }
        public IEnumerable<IRgBusinessDay> Days { get { return _voiceGreeting.Schedule.BusinessHours; } }
        public string SubscriptionId { get { return _voiceGreeting.SubscriptionId; } }
    }
}
