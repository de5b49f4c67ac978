namespace Elratix.Lync.Common.Services
{
    /// <summary>
    /// user status during assign ad-entry of other operations
    /// </summary>
    enum UserStatus
    {
        /// <summary>
        /// DoesNotExist is -1 so that Ready stays 0, the default value.
        /// </summary>
        DoesNotExist = -1,
        Ready = 0,
        Configuring = 1,
        Deleting = 2,
    }
}
