namespace Elratix.Lync.Common.Interfaces
{
    public interface IAction
    {
        void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools);
    }
}
