namespace Elratix.Lync.Common.Services
{
    /// <summary>
    /// Desktop sharing type enumeration (service values)
    /// </summary>
    public enum DesktopSharingType
    {
        Undefined = 0,
        NeverAllow = 1,
        AllowControlSharedPrograms = 2,
        AllowControlSharedProgramsAndDesctop = 3,

        /// <summary>
        /// Web equals AllowControlSharedPrograms; FullDesktop equals
        /// AllowControlSharedProgramsAndDesctop.
        /// </summary>
        Web = AllowControlSharedPrograms, FullDesktop = AllowControlSharedProgramsAndDesctop
    }
}
