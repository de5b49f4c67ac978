/*
 * Checks the Lync-side action pipeline and the PowerShell runspace against the Lync state file
 * that ProgramFixture points at. ValidateGlobalSettings builds GlobalSettings from a
 * LyncIntegration, queues one ValidateGlobalSettingsAction on an ActionProcessor that loads
 * modules from the run folder, and executes it. Each test sets what the state file holds before it
 * validates. Tests in the "program" collection run one after another, so a test that changes the
 * shared file must put State back when it is done.
 */
using System;
using System.IO;
using Elratix.APSCommon.PowerShellUtils;
using Elratix.Lync.Common;
using Elratix.Lync.Common.Actions;
using Elratix.SolvaFen.ProvisioningGateway.Models;
using Xunit;

[Collection("program")]
public class LyncActionTests
{
    /// <summary>
    /// One known pool and a Meet simple URL that is already in use; the failing case in
    /// GlobalSettingsAreValidatedAgainstLync depends on both.
    /// </summary>
    private const string State = @"{
        ""Pools"": [ { ""Fqdn"": ""pool01.hosting.local"" } ],
        ""DomainControllers"": [ { ""HostName"": ""dc01.hosting.local"", ""Domain"": ""hosting.local"" } ],
        ""Users"": [ { ""SamAccountName"": ""lyncadmin"", ""UserPrincipalName"": ""lyncadmin@hosting.local"", ""Password"": ""secret"" } ],
        ""SimpleUrlConfigurations"": [ { ""Identity"": ""Global"", ""SimpleUrl"": [ { ""Component"": ""Meet"", ""ActiveUrl"": ""https://meet.taken.com"" } ] } ]
    }";

    private static void ValidateGlobalSettings(string pool, string meetDomain)
    {
        var settings = GlobalSettings.Get(new LyncIntegration
        {
            PoolFqdn = pool,
            PreferredDomainController = "dc01.hosting.local",
            LyncSystemAdministratorUserName = "lyncadmin",
            LyncSystemAdministratorPassword = "secret",
            XmlRpcUrl = ProgramFixture.Poa + "/RPC2",
            BaseMeetDomain = meetDomain
        }, null);
        // The modules are loaded from the .run/modules folder under the fixture root, so that
        // folder must exist before Execute runs.
        var processor = new ActionProcessor(settings, Path.Combine(ProgramFixture.Root, ".run", "modules"));
        processor.Add(new ValidateGlobalSettingsAction(settings));
        processor.Execute();
    }

    [Fact]
    public void GlobalSettingsAreValidatedAgainstLync()
    {
        // Writes State first so the test does not depend on what an earlier test left in the file.
        File.WriteAllText(ProgramFixture.LyncState, State);
        ValidateGlobalSettings("pool01.hosting.local", "meet.hoster.com");

        // An unknown pool and a Meet domain whose URL is already active are passed in one call,
        // and both problems must appear in the single exception message.
        var e = Assert.Throws<ApplicationException>(() => ValidateGlobalSettings("unknown.hosting.local", "meet.taken.com"));
        Assert.Contains("Invalid pool FQDN", e.Message);
        Assert.Contains("https://meet.taken.com", e.Message);
    }

    [Fact]
    public void FailingScriptSurfacesAsRunspaceException()
    {
        // Unparseable state makes the validation script fail; the finally block writes State back
        // so later tests in the collection read valid data.
        File.WriteAllText(ProgramFixture.LyncState, "not json");
        try
        {
            var e = Assert.ThrowsAny<Exception>(() => ValidateGlobalSettings("pool01.hosting.local", "meet.hoster.com"));
            // The exception type is matched by its name only.
            Assert.Equal("RunspaceException", e.GetType().Name);
        }
        finally
        {
            File.WriteAllText(ProgramFixture.LyncState, State);
        }
    }

    [Fact]
    public void ScriptOverItsTimeLimitIsStopped()
    {
        using (var runspace = new PowerShellRunspace())
        {
            // The 60-second sleep must run past the limit of 3000 given to ExecuteScript, so the
            // call throws TimeoutException instead of waiting for the script to finish.
            Assert.Throws<TimeoutException>(() => runspace.ExecuteScript("Start-Sleep -Seconds 60", 3000));
        }
    }
}
