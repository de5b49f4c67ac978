/*
 * Two candidate choices as integers; NewestCall is zero, the default value.
 */
namespace Elratix.Lync.Common.Interfaces.ResponseGroups
{
    public enum RgOverflowCandidate
    {
        NewestCall = 0,
        OldestCall = 1,
    }
}
