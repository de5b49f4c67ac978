namespace Elratix.Lync.Common.Services
{
    /// <summary>
    /// DesktopSharing type enumeration (lync values)
    /// </summary>
    enum LyncDesctopSharingType
    {
        /// <summary>
        /// Numbering starts at 1, so the default value 0 matches no named member, not even None.
        /// </summary>
        None = 1,
        SingleApplication = 2,
        Desktop = 3,
    }
}
