/*
 * Start and End as TimeSpan values; IRgBusinessDay holds two of these as work times.
 */
using System;

namespace Elratix.Lync.Common.Interfaces
{
	public interface ITimeRange
	{
		TimeSpan Start
		{
			get;
		}

		TimeSpan End
		{
			get;
		}
	}
}
