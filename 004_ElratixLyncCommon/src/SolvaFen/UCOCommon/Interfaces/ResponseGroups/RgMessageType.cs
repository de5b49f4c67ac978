namespace Elratix.Lync.Common.Interfaces.ResponseGroups
{
    public enum RgMessageType
    {
        None = 0,
        TextToSpeech = 1,
        AudioFile = 2,
    }
}
