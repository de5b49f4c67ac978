/*
 * Five routing methods numbered zero to four; Attendant is the default.
 */
namespace Elratix.Lync.Common.Interfaces.ResponseGroups
{
    public enum RgRoutingMethod
    {
        Attendant = 0,
        LongestIdle = 1,
        RoundRobi = 2,
        Serial = 3,
        Parallel = 4,
    }
}
