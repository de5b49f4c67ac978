/*
 * A base response group action that also carries an IRgMessage.
 */
namespace Elratix.Lync.Common.Interfaces.ResponseGroups
{
	public interface IRgPromptAction : IRgBaseAction
	{
		IRgMessage Message { get; }
	}
}
