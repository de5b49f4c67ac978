/*
 * Message kinds stored as integers; None is zero, the default value.
 */
namespace Elratix.Lync.Common.Interfaces.ResponseGroups
{
    public enum RgMessageType
    {
        None = 0,
        Tts = 1,
        File = 2,
    }
}
