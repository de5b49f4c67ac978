/*
 * Names of the PowerShell modules embedded as resources and written to disk by
 * LyncPowerShellRunspace.
 */
using Elratix.Lync.Common.PowerShell;

namespace Elratix.Lync.Common.PowerShell
{
    static class PSModuleNames
    {
        public static string LyncUtils = "LyncUtils";

		public static string LyncConst = "LyncConst";

		public static string LyncADUtils = "LyncADUtils";
    }
}
