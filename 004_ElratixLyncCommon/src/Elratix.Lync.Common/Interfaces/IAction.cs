namespace Elratix.Lync.Common.Interfaces
{
  /// <summary>
  /// Presents an action which can be executed when making some operation with Lync.
  /// </summary>
  public interface IAction
  {
    /// <summary>
    /// Performs an action.
    /// </summary>
    /// <param name="runspace">The wrapped PowerShell runspace.</param>
    /// <param name="openApiTools">The OpenAPI tools object wrapping POA PublicAPI calls.</param>
    void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools);
  }
}
