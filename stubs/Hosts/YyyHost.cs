// Stand-in for the YYY phone-number provider (to be written).
using System.Net;

static class YyyHost
{
    public static void Handle(HttpListenerContext context) => context.Response.StatusCode = 501;
}
