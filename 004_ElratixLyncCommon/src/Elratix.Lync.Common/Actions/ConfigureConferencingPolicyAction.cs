/*
 * Pushes each conferencing policy in the supplied collection to the PowerShell runspace, one
 * script run per policy, in enumeration order. For each policy it builds a
 * ConfigureConferencingPolicy script and fills its RunspaceInput with the policy name, the meeting
 * size, and two IP audio/video flags derived from the conferencing type. It also adds the
 * recording, desktop sharing, anonymous participant and data collaboration settings, then executes
 * the script. The openApiTools argument is not used.
 */
using System;
using System.Collections.Generic;
using Elratix.Lync.Common.Interfaces;
using Elratix.Lync.Common.PowerShell;
using Elratix.Lync.Common.Services;

namespace Elratix.Lync.Common.Actions
{
    /// <summary>
    /// The configuration of Conferencing policy action is provided
    /// </summary>
    public class ConfigureConferencingPolicyAction : IAction
    {
        /// <summary>
        /// The reference is stored as given and enumerated on every Execute call, so a lazily built
        /// sequence is evaluated again each time; a null collection fails at the foreach.
        /// </summary>
        private readonly IEnumerable<IConferencingPolicy> _policies;
        
        public ConfigureConferencingPolicyAction(IEnumerable<IConferencingPolicy> policies)
        {
            _policies = policies;
        }

        /// <summary>
        /// The main method of the configure conferencing policy action
        /// </summary>
        /// <param name="runspace">The PowerShell instance the script is perfomed with</param>
        /// <param name="openApiTools">The openApi instance the script is perfomed with</param>
        public void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools)
        {
            // Policies are applied one after another. An exception in one stops the loop: the
            // policies before it stay applied and the ones after it are not run.
            foreach (var policy in _policies)
            {
                ConfigureConferencingPolicy(runspace, policy);
            }
        }

        private void ConfigureConferencingPolicy(IPowerShellRunspace runspace, IConferencingPolicy policy)
        {
            Script script = new Script(PSScriptNames.ConfigureConferencingPolicy);

            Logger.Instance.Info("ConfigureConferencingPolicy: {0}", policy.PolicyName);

            script.RunspaceInput.Add(PSParamNames.ConferencingPolicy, policy.PolicyName);
            script.RunspaceInput.Add(PSParamNames.MaxMeetingSize, policy.MaxParticipants);

            // The conferencing type becomes two flags. Undefined and Disabled give audio false and
            // video false, Audio gives true and false, and AudioVideo gives true and true. Any
            // other value, such as an out-of-range cast, throws before the script runs.
            switch (policy.ConferencingType)
            {
                case ConferencingType.Undefined:
                case ConferencingType.Disabled:

                    script.RunspaceInput.Add(PSParamNames.AllowIPAudio, false);
                    script.RunspaceInput.Add(PSParamNames.AllowIPVideo, false);
                    break;
                case ConferencingType.Audio:

                    script.RunspaceInput.Add(PSParamNames.AllowIPAudio, true);
                    script.RunspaceInput.Add(PSParamNames.AllowIPVideo, false);
                    break;
                case ConferencingType.AudioVideo:

                    script.RunspaceInput.Add(PSParamNames.AllowIPAudio, true);
                    script.RunspaceInput.Add(PSParamNames.AllowIPVideo, true);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // The cast value is passed as its enum name through ToString. A number with no named
            // member would reach the script as digits, for example "7".
            var desktopSharingType = (LyncDesctopSharingType)policy.DesktopSharingType;

            script.RunspaceInput.Add(PSParamNames.AllowExternalUsersToRecordMeeting, policy.CanAllowAttendeesToRecordMeeting);
            script.RunspaceInput.Add(PSParamNames.AllowConferenceRecording, policy.AllowRecordMeeting);
            script.RunspaceInput.Add(PSParamNames.AllowUserToScheduleMeetingsWithAppSharing, policy.DesktopSharingIsEnabled);
            script.RunspaceInput.Add(PSParamNames.AllowOrganizeMeetingWithAnonymousParticipants, policy.AnonymousParticipants);
            script.RunspaceInput.Add(PSParamNames.EnableAppDesktopSharing, desktopSharingType.ToString());
            script.RunspaceInput.Add(PSParamNames.EnableDataCollaboration, policy.DataCollaborationIsEnabled);

           
            // All parameters must be added before this call, since the script reads them only when
            // it is executed.
            runspace.ExecuteScript(script);
        }
    }
}
