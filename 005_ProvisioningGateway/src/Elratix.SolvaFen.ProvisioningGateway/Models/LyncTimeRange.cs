/*
 * Wraps a start and end time of day, built either from TimeSpans or from strings. The string
 * constructor reads a null or empty start as 00:00 and a null, empty or "24:00" end as 23:59, and
 * throws a localized error if either string still fails to parse.
 */
using System;
using Elratix.Lync.Common.Interfaces;
using Elratix.SolvaFen.ProvisioningGateway.Resources;

namespace Elratix.SolvaFen.ProvisioningGateway.Models
{
    public class LyncTimeRange : ITimeRange
    {
        public LyncTimeRange(TimeSpan startTime, TimeSpan endTime)
        {
            Start = startTime;
            End = endTime;
        }

        public LyncTimeRange(string startTime, string endTime)
        {
            TimeSpan start, end;
            // For example, ("", "24:00") gives 00:00 to 23:59, and ("08:30", "17:00") is kept as
            // given.
            if(!TimeSpan.TryParse(string.IsNullOrEmpty(startTime) ? "00:00" : startTime, out start) ||
               !TimeSpan.TryParse((string.IsNullOrEmpty(endTime) || endTime == "24:00") ? "23:59" : endTime, out end))
            {
                throw new ApplicationException(LocalizableMessages.CallGroupInvalidTime);
            }
            Start = start;
            End = end;
        }

        public TimeSpan Start { get; private set; }
        public TimeSpan End { get; private set; }
    }
}
