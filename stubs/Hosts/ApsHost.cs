// Stand-in for the APS controller's REST API (to be written).
using System.Net;

static class ApsHost
{
    public static void Handle(HttpListenerContext context) => context.Response.StatusCode = 501;
}
