/*
 * A response group prompt that is either text-to-speech or an audio file. It reduces to one
 * message string for the interface and can remap its audio file id after upload.
 */
using System.Collections;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Elratix.Lync.Common.Interfaces.ResponseGroups;

namespace Elratix.SolvaFen.ProvisioningGateway.Models.ResponseGroups
{
	public class RgMessage : IRgMessage
	{
		[JsonProperty("messageType", NullValueHandling = NullValueHandling.Include)]
		[JsonConverter(typeof(StringEnumConverter))]
		public RgMessageType? MessageType { get; set; }
		[JsonProperty("textToSpeech", NullValueHandling = NullValueHandling.Include)]
		public string TextToSpeech { get; set; }
		[JsonProperty("audioFile")]
		public RgAudioFile AudioFile { get; set; }

		/// <summary>
		/// A File message yields the audio file's XML element, or null when there is no file. Every
		/// other type, including an unset type, yields TextToSpeech.
		/// </summary>
		[JsonIgnore]
		public string Message { get { return (MessageType == RgMessageType.File) ? (AudioFile == null ? null : AudioFile.XmlElement) : TextToSpeech; } }

		/// <summary>
		/// An unset type is reported as Tts, which matches the Message getter's fallback.
		/// </summary>
		RgMessageType IRgMessage.MessageType { get { return MessageType ?? RgMessageType.Tts; } }

		/// <summary>
		/// Replaces the audio file identity with the mapped value, but only for File messages whose
		/// current identity is a key in the map. For example, with a map of {"tmp1": "abc"}, an
		/// identity of "tmp1" becomes "abc".
		/// </summary>
		internal void UpdateAudioFileIds(IDictionary idMap)
		{
			if (MessageType == RgMessageType.File
				&& AudioFile != null
				&& idMap.Contains(AudioFile.Identity))
			{
				AudioFile.Identity = idMap[AudioFile.Identity].ToString();
			}
		}
	}
}
