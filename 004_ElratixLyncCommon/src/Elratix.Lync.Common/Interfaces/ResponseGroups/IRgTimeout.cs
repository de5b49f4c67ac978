/*
 * Queue timeout action: the base action plus an integer Timeout value.
 */
namespace Elratix.Lync.Common.Interfaces.ResponseGroups
{
	public interface IRgTimeout : IRgBaseAction
	{
		int Timeout { get; }
	}
}
