/*
 * Two response actions as integers; a default value means Queue, zero.
 */
namespace Elratix.Lync.Common.Interfaces.ResponseGroups
{
    public enum RgResponseAction
    {
        Queue = 0,

        TransferToQuestion = 1,
    }
}
