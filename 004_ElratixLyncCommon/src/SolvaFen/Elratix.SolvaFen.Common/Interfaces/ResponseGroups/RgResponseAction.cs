namespace Elratix.Lync.Common.Interfaces.ResponseGroups
{
    public enum RgResponseAction
    {
        TransferToQueue = 0,

        TransferToQuestion = 1,
    }
}
