/*
 * Two policy values as integers; an unset field means Informal, zero.
 */
namespace Elratix.Lync.Common.Interfaces.ResponseGroups
{
    public enum RgParticipationPolicy
    {
        Informal = 0,
        Formal = 1,
    }
}
