/*
 * Queue overflow action: the base action plus a count and an RgOverflowCandidate.
 */
namespace Elratix.Lync.Common.Interfaces.ResponseGroups
{
	public interface IRgOverflow : IRgBaseAction
	{
		int Count { get; }

		RgOverflowCandidate Candidate { get; }

	}
}
