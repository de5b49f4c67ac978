/*
 * An IAction whose extra Execute overload also receives a CollectedValidationResult.
 */
namespace Elratix.Lync.Common.Interfaces
{
  public interface IValidationAction : IAction
  {
    void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools, CollectedValidationResult collectedResult);
  }
}
