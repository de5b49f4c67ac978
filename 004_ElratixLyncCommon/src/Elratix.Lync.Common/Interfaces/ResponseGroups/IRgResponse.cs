/*
 * One response to an IRgQuestion: voice responses, a keypad response, an RgResponseAction, a
 * follow-up question and a queue id.
 */
using System.Collections.Generic;

namespace Elratix.Lync.Common.Interfaces.ResponseGroups
{
	public interface IRgResponse
	{
		IEnumerable<string> VoiceResponses { get; }

		string KeypadResponse { get; }

		RgResponseAction Action {get; }

		IRgQuestion Question { get; }

		string QueueId { get; }
	}
}
