/*
 * Runs an IScript; LyncPowerShellRunspace implements this and fills the script's Result.
 */
namespace Elratix.Lync.Common.Interfaces
{
	public interface IPowerShellRunspace
	{
		void ExecuteScript(IScript script);
	}
}
