/*
 * Static fields holding identifier strings named LYNC_MESSAGE_COMMON_ plus an upper-case suffix.
 */
using System.CodeDom.Compiler;
using System.Resources;
using System.Runtime.CompilerServices;

namespace Elratix.Lync.Common.Resources
{
    static class Settings
    {
		/// <summary>
		/// These are plain static strings, not const or readonly, so code in the assembly can
		/// reassign them; several come in pairs such as VOICEISNOTREADY and VOICEISREADY.
		/// </summary>
		public static string VoiceIsNotReady = "LYNC_MESSAGE_COMMON_VOICEISNOTREADY";
		public static string VoiceIsReady = "LYNC_MESSAGE_COMMON_VOICEISREADY";
		public static string CallControlIsNotReady = "LYNC_MESSAGE_COMMON_RCCISNOTREADY";
		public static string CallControlIsReady = "LYNC_MESSAGE_COMMON_RCCISREADY";
		public static string TelephonyIsDisabled = "LYNC_MESSAGE_COMMON_TELEPHONYDISABLED";
		public static string PortedIsEmpty = "LYNC_MESSAGE_COMMON_PHONENUMBERSHASNOTBEENPORTED";
		public static string LocationIsEmpty = "LYNC_MESSAGE_COMMON_LOCATIONISEMPTY";
		public static string EmptyPhoneNumberList = "LYNC_MESSAGE_COMMON_EMPTYPHONENUMBERLIST";
    }
}
