/*
 * Checks how the program answers APS requests it cannot serve: without the instance header it
 * refuses, the $default resource reports no data, and an unhandled GET on an organization is not
 * implemented.
 */
using System.Net;
using Xunit;

[Collection("program")]
public class StartTests
{
    [Fact]
    public void ApsRequestsNeedTheInstanceHeader()
    {
        Assert.Equal(HttpStatusCode.Unauthorized, ProgramFixture.Send("GET", "/aps/organizations/1", instanceId: null).Status);
    }

    [Fact]
    public void UnknownOperationsAreAnswered()
    {
        var noData = ProgramFixture.Send("GET", "/aps/organizations/$default");
        Assert.Equal(HttpStatusCode.NotFound, noData.Status);
        Assert.Contains("No data", noData.Body);

        // With the instance header, the same path that was refused above reaches the controller
        // and is answered 501.
        Assert.Equal(HttpStatusCode.NotImplemented, ProgramFixture.Send("GET", "/aps/organizations/1").Status);
    }
}
