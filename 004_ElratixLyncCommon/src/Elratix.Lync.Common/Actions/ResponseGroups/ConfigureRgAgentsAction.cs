/*
 * Adds or removes a set of agents in a response group agent group. Depending on the configuration
 * type it runs either the AddAgents or the RemoveAgents script, passing the group identity and the
 * agents.
 */
using System;
using System.Collections.Generic;
using Elratix.Lync.Common.Interfaces;
using Elratix.Lync.Common.PowerShell;

namespace Elratix.Lync.Common.Actions.ResponseGroups
{
    /// <summary>
    /// The configure response group agents action
    /// </summary>
    public class ConfigureRgAgentsAction : IAction
    {
        /// <summary>
        /// Add and Remove are aliases with the same values as AddAgents (0) and RemoveAgents (1),
        /// so either name selects the same script.
        /// </summary>
        public enum ConfiguationType
        {
            AddAgents = 0,

            RemoveAgents = 1,

            Add = AddAgents, Remove = RemoveAgents
        }

        private readonly string _agentGroupId;
        private readonly IEnumerable<string> _agents;
        private readonly ConfiguationType _configurationType;

        /// <summary>
        /// The agents must be non-null and the group id non-empty. An empty agents sequence is
        /// accepted and passed to the script as is.
        /// </summary>
        public ConfigureRgAgentsAction(string agentGroupId, IEnumerable<string> agents, ConfiguationType configurationType)
        {
            if (agents == null)
            {
                throw new System.ArgumentNullException("agents");
            }

            if (string.IsNullOrEmpty(agentGroupId))
            {
                throw new System.ArgumentNullException("agentGroupId", "The agent group identity is not specified");
            }

            _agentGroupId = agentGroupId;
            _agents = agents;
            _configurationType = configurationType;
        }

        /// <summary>
        /// Executes the action
        /// </summary>
        /// <param name="runspace">The PowerShell instance the script is perfomed with</param>
        /// <param name="openApiTools">The openApi instance the script is perfomed with</param>
        public void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools)
        {
            if (runspace == null)
            {
                throw new System.ArgumentNullException("runspace", "The powershell runspace is not specified.");
            }

            // Only RemoveAgents, or its alias Remove, picks the remove script. Any other value,
            // including an undefined cast number such as 5, adds agents.
            Script script = new Script(_configurationType == ConfiguationType.RemoveAgents ? PSScriptNames.RemoveAgents : PSScriptNames.AddAgents);

            script.RunspaceInput.Add(PSParamNames.Identity, _agentGroupId);
            script.RunspaceInput.Add(PSParamNames.RgsAgents, _agents);

            runspace.ExecuteScript(script);
        }
    }
}
