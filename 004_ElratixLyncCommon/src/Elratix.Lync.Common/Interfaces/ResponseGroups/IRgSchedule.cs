/*
 * A named response group schedule with identity, business days and subscription id; workflows
 * carry a ScheduleId string.
 */
using System.Collections.Generic;

namespace Elratix.Lync.Common.Interfaces.ResponseGroups
{
	public interface IRgSchedule
	{
		string Name { get; }

		string Description { get; }

		string Identity { get; }

		IEnumerable<IRgBusinessDay> Days { get; }

		string SubscriptionId { get; }
	}
}
