// Imported by the response-group actions; it declares no types.
namespace Elratix.Lync.Common.Services.ResponseGroups
{
}
