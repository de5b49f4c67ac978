namespace Elratix.Lync.Common.Services
{
    /// <summary>
    /// user voice status during assign ad-entry.
    /// </summary>
    enum VoiceStatus
    {
        /// <summary>
        /// NotReady is 0, so an unassigned VoiceStatus reads as NotReady.
        /// </summary>
        NotReady = 0,
        Ready = 1,
        Disabled = 2,
        RequirePhoneNumber = 3,
    }
}
