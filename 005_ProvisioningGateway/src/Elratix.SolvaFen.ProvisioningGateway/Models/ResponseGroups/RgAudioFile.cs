/*
 * Names an uploaded audio file by its original name and its unique identity. It can render itself
 * as the XML element that the response group settings use.
 */
using System.Security;
using Newtonsoft.Json;

namespace Elratix.SolvaFen.ProvisioningGateway.Models.ResponseGroups
{
	public class RgAudioFile
	{
		[JsonProperty("name", NullValueHandling = NullValueHandling.Include)]
		public string Name { get; set; }

		[JsonProperty("identity", NullValueHandling = NullValueHandling.Include)]
		public string Identity { get; set; }

		[JsonIgnore]
		internal string XmlElement
		{
			// Both values are escaped before formatting. For example, a name like a"b becomes
			// a&quot;b, so quotes or ampersands cannot break the attribute.
			get { return string.Format("<AudioFile OriginalFileName=\"{0}\" UniqueName=\"{1}\"  xmlns=\"urn:schema:Rtc.Rgs.Settings\" />", SecurityElement.Escape(Name), SecurityElement.Escape(Identity)); }
		}
	}
}
