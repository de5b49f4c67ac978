/*
 * Carries a script's name, input values and modules to import, plus the ArrayList result the
 * runspace sets after a run.
 */
using System.Collections;
using System.Collections.Generic;

namespace Elratix.Lync.Common.Interfaces
{
    public interface IScript
    {
        Dictionary<string, object> RunspaceInput { get; }

        string ScriptName { get; }

        List<string> ImportModules { get; }

        ArrayList Result { get; set; }
    }
}
