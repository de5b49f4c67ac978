namespace Elratix.Lync.Common.Interfaces.ResponseGroups
{
    public enum RgWorkflowType
    {
        HuntGroup = 0,
        Ivr = 1,
    }
}
