namespace Elratix.Lync.Common.Services
{
    /// <summary>
    /// Yes/No enumeration
    /// </summary>
    enum YesNo
    {
        /// <summary>
        /// Undefined is 0, so a default YesNo means neither answer was given.
        /// </summary>
        Undefined = 0,
        Yes = 1,
        No = 2,
    }
}
