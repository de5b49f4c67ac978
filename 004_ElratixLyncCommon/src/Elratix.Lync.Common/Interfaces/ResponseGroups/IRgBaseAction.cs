/*
 * Base for response group actions: an RgActionType plus a target string, extended by overflow,
 * timeout and prompt actions.
 */
namespace Elratix.Lync.Common.Interfaces.ResponseGroups
{
	public interface IRgBaseAction
	{
		RgActionType Action { get; }

		string Target { get; }
	}
}
