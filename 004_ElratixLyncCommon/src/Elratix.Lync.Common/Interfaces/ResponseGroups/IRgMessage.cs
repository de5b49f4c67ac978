/*
 * A response group message: its RgMessageType and the message string.
 */
namespace Elratix.Lync.Common.Interfaces.ResponseGroups
{
	public interface IRgMessage
	{
		RgMessageType MessageType { get; }

		string Message { get; }
	}
}
