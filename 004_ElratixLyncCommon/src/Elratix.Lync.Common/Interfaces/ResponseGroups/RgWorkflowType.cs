/*
 * Two workflow kinds as integers; QueueCall is zero, the default value.
 */
namespace Elratix.Lync.Common.Interfaces.ResponseGroups
{
    public enum RgWorkflowType
    {
        QueueCall = 0,
        Ivr = 1,
    }
}
