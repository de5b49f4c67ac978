/*
 * Business hours schedule of a response group workflow. It holds the weekly hours, plus the action
 * and message used outside them.
 */
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Elratix.SolvaFen.ProvisioningGateway.Models.ResponseGroups
{
	public class RgSchedule
	{
		[JsonProperty("identity")]
		public string Identity { get; set; }

		[JsonProperty("isCustom")]
		public bool? IsCustom { get; set; }

		[JsonProperty("businessHours")]
		public List<RgBusinessDay> BusinessHours { get; set; }

		[JsonProperty("outOfBusinessHoursAction")]
		public RgBaseAction OutOfBusinessHoursAction { get; set; }

		[JsonProperty("outOfBusinessHoursMessage")]
		public RgMessage OutOfBusinessHoursMessage { get; set; }

		/// <summary>
		/// Only the out-of-hours message can reference an audio file, so this is the only part that
		/// gets remapped.
		/// </summary>
		internal void UpdateAudioFileIds(IDictionary idMap)
		{
			if (OutOfBusinessHoursMessage != null)
				OutOfBusinessHoursMessage.UpdateAudioFileIds(idMap);
		}
	}
}
