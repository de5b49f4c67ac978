/*
 * One weekday of a response group schedule, with two work time ranges.
 */
using System;

namespace Elratix.Lync.Common.Interfaces.ResponseGroups
{
	public interface IRgBusinessDay
	{
		DayOfWeek DayOfWeek { get; }

		ITimeRange WorkTime { get; }

		ITimeRange WorkTime2 { get; }
	}
}
