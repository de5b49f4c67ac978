/*
 * Callback signature taking an organization id and a domain, returning nothing.
 */
namespace Elratix.Lync.Common.Actions
{
    public delegate void RemoveSipDomainHandler(string organizationId, string domain);
}
