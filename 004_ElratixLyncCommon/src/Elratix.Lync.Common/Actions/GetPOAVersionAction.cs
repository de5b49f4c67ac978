/*
 * Asks the OpenAPI tools for their version string and stores it in Result. The runspace argument
 * is ignored, and a null openApiTools throws ArgumentNullException.
 */
using System;
using Elratix.Lync.Common.Interfaces;
using Elratix.Lync.Common.PowerShell;
using Elratix.Lync.Common.Resources;

namespace Elratix.Lync.Common.Actions
{
    /// <summary>
    /// Retrieves the version of Elratix Openapi component.
    /// </summary>
    public sealed class GetPOAVersionAction: IAction
    {
        public string Result
        {
            get; private set;
        }

        public void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools)
        {
            if (openApiTools == null)
            {
                throw new ArgumentNullException("openApiTools");
            }

			// Result stays null until this assignment succeeds.
			Result = openApiTools.GetPOAVersion();
        }
    }
}
