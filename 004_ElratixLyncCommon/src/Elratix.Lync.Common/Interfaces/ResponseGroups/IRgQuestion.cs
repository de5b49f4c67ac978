/*
 * A question message with its responses and the messages for no answer and invalid answer; each
 * response can hold a further question.
 */
using System.Collections.Generic;

namespace Elratix.Lync.Common.Interfaces.ResponseGroups
{
	public interface IRgQuestion
	{
		IRgMessage Question { get; }

		IList<IRgResponse> Responses { get; }

		IRgMessage NoAnswer { get; }

		IRgMessage InvalidAnswer { get; }
	}
}
