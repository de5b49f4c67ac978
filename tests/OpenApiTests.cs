/*
 * Drives the OpenAPI XML-RPC client against the fixture's POA endpoint, logged in as admin.
 * SeedUser posts a user record to the fixture's /users route before each test, and the client then
 * reads back, changes and removes data about that user. The tests cover binding and unbinding a
 * user, the POA version and the user photo, and how a POA error code for an unknown login reaches
 * the caller.
 */
using System;
using Elratix.APSCommon.OpenAPI;
using Xunit;

[Collection("program")]
public class OpenApiTests
{
    private readonly OpenAPI _api = new OpenAPI(ProgramFixture.Poa + "/RPC2", "admin", "secret");

    private static void SeedUser(string login, int userId)
    {
        // The user is seeded with subscription 1001, an AD distinguished name built from the
        // login, and no services, so any service seen later comes from the binding call.
        ProgramFixture.Post(ProgramFixture.Poa + "/users", "{\"login\":\"" + login + "\",\"user_id\":" + userId
            + ",\"subscription_id\":1001,\"dn\":\"CN=" + login + ",DC=hosting,DC=local\",\"services\":[]}");
    }

    [Fact]
    public void BindingIsAddedSeenAndRemoved()
    {
        SeedUser("bind@a.com", 31);
        _api.TestXmlRpc();

        _api.AddUserBinding("bind@a.com", "hosting.local", "Lync", 1001);
        // A binding adds the user's DN to the AD entries and an "AD:hosting.local" service to the
        // user info, which is found through the user id looked up by login.
        Assert.Contains("CN=bind@a.com,DC=hosting,DC=local", _api.GetAdUserInfo("bind@a.com").result.Value.ad_entries);
        Assert.Contains("AD:hosting.local", _api.GetUserInfo(_api.GetUserByLogin("bind@a.com").result.Value.user_id).result.Value.services);

        // Status 0 marks success for the removal.
        Assert.Equal(0, _api.RemoveUserBinding("bind@a.com", "hosting.local", "Lync").status);
        // The ?? lets the assertion pass whether the emptied entry list comes back as null or as
        // an empty array.
        Assert.Empty(_api.GetAdUserInfo("bind@a.com").result.Value.ad_entries ?? new string[0]);
    }

    [Fact]
    public void VersionAndPhotoComeFromPoa()
    {
        SeedUser("photo@a.com", 32);
        // The version is set through the fixture's statistics route, and GetPOAVersion must return
        // it unchanged.
        ProgramFixture.Post(ProgramFixture.Poa + "/statistics", "{\"poaVersion\":\"5.5\"}");
        Assert.Equal("5.5", _api.GetPOAVersion());

        _api.SetUserPhoto("photo@a.com", "aGVsbG8=");
        Assert.Equal("aGVsbG8=", _api.GetUserPhoto("photo@a.com").result);
    }

    [Fact]
    public void UnknownLoginGivesPoaErrorCode()
    {
        var e = Assert.Throws<ApplicationException>(() => _api.GetUserByLogin("nobody@a.com"));
        // The client wraps the POA failure in an ApplicationException, and the POA error code 1000
        // for the unknown login is kept on the inner PoaOpenAPIException.
        Assert.Equal(1000, Assert.IsType<PoaOpenAPIException>(e.InnerException).ErrorCode);
    }
}
