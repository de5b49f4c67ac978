/*
 * One day of response-group business hours, with an optional second span for a break. The times
 * are kept as strings for JSON and turned into time ranges only when the interface reads them.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Elratix.Lync.Common.Interfaces;
using Elratix.Lync.Common.Interfaces.ResponseGroups;

namespace Elratix.SolvaFen.ProvisioningGateway.Models.ResponseGroups
{
    public class RgBusinessDay : IRgBusinessDay
    {
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("dayOfWeek")]
        public DayOfWeek DayOfWeek { get; set; }

        [JsonProperty("startTime")]
        public string StartTime { get; set; }

        [JsonProperty("endTime")]
        public string EndTime { get; set; }

        [JsonProperty("hasBreak")]
        public bool? HasBreak { get; set; }

        [JsonProperty("startTime2")]
        public string StartTime2 { get; set; }

        [JsonProperty("endTime2")]
        public string EndTime2 { get; set; }

        /// <summary>
        /// Builds a new range from the two strings on every read. Nothing is cached, so later edits
        /// to StartTime or EndTime show up at once.
        /// </summary>
        [JsonIgnore]
        public ITimeRange WorkTime
        {
            get { return new LyncTimeRange(StartTime, EndTime); }
        }

        [JsonIgnore]
        public ITimeRange WorkTime2
        {
            // Both null and false for HasBreak return null. In that case StartTime2 and EndTime2
            // are ignored even if they are set.
            get
            {
                if (!HasBreak.HasValue || !HasBreak.Value)
                    return null;

                return new LyncTimeRange(StartTime2, EndTime2);
            }
        }
    }
}
