namespace Elratix.Lync.Common.Interfaces.ResponseGroups
{
    /// <summary>
    /// Describes behaviour mode of response gorup on a queue overflow
    /// </summary>
    public enum RgActionType
    {
        /// <summary>
        /// Do nothing. Inform callers of the last position in a queue.
        /// After the max wait time farewell message is played and 
        /// a caller is transferred to an overflow threshold extention 
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Farewell message is played and a caller is disconnected
        /// </summary>
        Disconnect = 1,

        /// <summary>
        /// A caller is transferred to an overflow threshold sip-address (another response group)
        /// </summary>
        TargetSip = 2,

        /// <summary>
        /// A caller is transferred to a voice mail extention or a voice mail sip-address
        /// </summary>
        Voicemail = 3,

        /// <summary>
        /// A caller is transferred to a phone number
        /// </summary>
        TransferToPSTN = 4,
        /// <summary>
        /// A caller is transferred to an overflow threshold extention or sip-address (audio announcement)
        /// </summary>
        TargetQueue = 5,

        /// <summary>
        /// A caller is transferred to a user's sip-address
        /// </summary>
        User = 6,
    }
}
