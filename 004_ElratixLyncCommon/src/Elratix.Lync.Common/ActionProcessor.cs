/*
 * Queues actions and runs them in order against one shared PowerShell runspace and one OpenAPI
 * client. Validation actions always run and record into a shared collected result; ordinary
 * actions run only while that result is still valid, so a failed check skips the ordinary actions
 * queued after it. Once the runspace is disposed, the collected result is processed and the queue
 * emptied, so the processor can be filled and run again.
 */
using Elratix.Lync.Common.Interfaces;
using Elratix.Lync.Common.PowerShell;
using System.Collections.Generic;

namespace Elratix.Lync.Common
{
    public class ActionProcessor
    {
        readonly List<IAction> _actions = new List<IAction>();
        readonly IBaseGlobalSettings _global;
        readonly POAOpenAPITools _openApiTools;
        readonly string _lyncUtilModuleDirectory;

        public ActionProcessor(IBaseGlobalSettings global, string lyncUtilModuleDirectory)
        {
            _global = global;
            _lyncUtilModuleDirectory = lyncUtilModuleDirectory;
            // One OpenAPI client, built from the XML-RPC settings, is shared by every action this
            // processor runs.
            _openApiTools = new POAOpenAPITools(global.XmlRpcUrl, global.XmlRpcLogin, global.XmlRpcPassword);
        }

        public static void UpdateLyncUtilModules(string moduleDirectory)
        {
            LyncPowerShellRunspace.UpdateModules(moduleDirectory);
        }

        public void Add(IAction action)
        {
            _actions.Add(action);
        }

        public void AddRange(IEnumerable<IAction> actions)
        {
            _actions.AddRange(actions);
        }

        public void Execute()
        {
            if (_actions.Count == 0)
            {
                return;
            }
            var result = new CollectedValidationResult();
            // An exception from any action leaves this method before ProcessResult and Clear, so
            // the queued actions stay in the list.
            using (var powerShellRunspace = new LyncPowerShellRunspace(LyncPowerShellConnectionInfo.ExtractConnectionInfo(_global), _lyncUtilModuleDirectory))
            {
                foreach (var action in _actions)
                {
                    var validationAction = action as IValidationAction;
                    if (validationAction != null)
                    {
                        validationAction.Execute(powerShellRunspace, _openApiTools, result);
                    }
                    else if (result.IsValid)
                    {
                        action.Execute(powerShellRunspace, _openApiTools);
                    }
                }
            }

            result.ProcessResult();
          
            _actions.Clear();
        }        
    }
}
