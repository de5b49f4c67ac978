/*
 * Adapts a base action and a message to the prompt action interface. Action falls back to Unknown
 * when the wrapped action or its action value is missing, and Target falls back to null when the
 * wrapped action is missing; Message is returned exactly as it was passed in.
 */
using System;
using Elratix.Lync.Common.Interfaces.ResponseGroups;

namespace Elratix.SolvaFen.ProvisioningGateway.Models.ResponseGroups
{
    public class LyncPromptAction : IRgPromptAction, IRgBaseAction
    {
        private readonly RgBaseAction _action;

        public LyncPromptAction(RgBaseAction action, RgMessage message)
        {
            _action = action;
            Message = message;
        }

        public RgActionType Action
        {
            get
            {
                return _action != null && _action.Action != null 
                    ? _action.Action.Value
                    : RgActionType.Unknown;
            }
        }

        public string Target
        {
            get
            {
                return _action != null
                    ? _action.Target
                    : null;
            }
        }

        public IRgMessage Message { get; private set; }
    }
}
