/*
 * The alias members share values: IntegratedAudio is 2, Basic is 1 and Premium is 3.
 */
namespace Elratix.Lync.Common.Services
{
    /// <summary>
    /// User conferencing type
    /// </summary>
    public enum ConferencingType
    {
        Undefined = 0,
        Disabled = 1,
        Audio = 2,
        AudioVideo = 3,

        IntegratedAudio = Audio, Basic = Disabled, Premium = AudioVideo
    }
}
