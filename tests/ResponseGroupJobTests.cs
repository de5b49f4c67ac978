using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// Response-group jobs (voice greeting services, agent queues, call groups, audio files) sent to the running program as
/// the APS controller sends them; results read in the responses, the APS stand-in and the Lync stand-in's state.
/// </summary>
[Collection("program")]
public class ResponseGroupJobTests
{
    /// <summary>
    /// Instance goes in every program request's APS-Instance-ID header. Queue ids are Rgs plus a
    /// suffix, for example Rgs + "/q-sales", and it is also the parent expected on uploaded audio
    /// files. Policy is the voice policy name the program is expected to use and create.
    /// </summary>
    private const string Instance = "rg-instance", Rgs = "service:ApplicationServer:pool01.rg.local", Policy = "POA Voice Greeting Default Policy";

    /// <summary>
    /// The starting Lync state: one pool, one domain controller, an admin user, and two agent users
    /// of which only agent1 has HostedVoiceMail. It also holds one tag policy and two queues whose
    /// identities match the queueId of ~sales and ~support. It has no RgsWorkflows key, so
    /// Lync()["RgsWorkflows"] is null until the program writes workflows.
    /// </summary>
    private const string State = @"{
        ""Pools"": [ { ""Fqdn"": ""pool01.rg.local"" } ],
        ""DomainControllers"": [ { ""HostName"": ""dc01.rg.local"", ""Domain"": ""rg.local"" } ],
        ""Users"": [ { ""SamAccountName"": ""rgadmin"", ""UserPrincipalName"": ""rgadmin@rg.local"", ""Password"": ""secret"" },
            { ""UserPrincipalName"": ""agent1@org.rg"", ""DistinguishedName"": ""CN=agent1,DC=rg,DC=local"", ""SipAddress"": ""sip:agent1@org.rg"", ""HostedVoiceMail"": true },
            { ""UserPrincipalName"": ""agent2@org.rg"", ""DistinguishedName"": ""CN=agent2,DC=rg,DC=local"", ""SipAddress"": ""sip:agent2@org.rg"" } ],
        ""VoicePolicies"": [ { ""Identity"": ""Tag:POA Voice Greeting Default Policy"" } ],
        ""RgsQueues"": [ { ""Identity"": ""service:ApplicationServer:pool01.rg.local/q-sales"", ""Name"": ""sales (1009)"" },
            { ""Identity"": ""service:ApplicationServer:pool01.rg.local/q-support"", ""Name"": ""support (1009)"" } ]
    }";

    /// <summary>
    /// App and Upload use this client and add the APS headers themselves instead of going through
    /// ProgramFixture.Send.
    /// </summary>
    private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>
    /// Set only after the integration instance is accepted, so rg-pkg, the types and rg-li are
    /// created once per process. If the install assertion throws, the next test's constructor tries
    /// again.
    /// </summary>
    private static bool _installed;

    // prefix of this test's APS resources: the APS stand-in keeps those of every test
    private readonly string _p = Guid.NewGuid().ToString("N").Substring(0, 8) + "-";

    public ResponseGroupJobTests()
    {
        // Overwriting the file first means each test starts without workflows, agent groups,
        // business hours or audio files left by an earlier test.
        File.WriteAllText(ProgramFixture.LyncState, State);
        if (!_installed)
        {
            // Registers the package that the rg-li resource below names.
            Aps("PUT", "packages/rg-pkg", "{\"version\":\"4.7\",\"release\":\"248\"}");
            // Declares the agents collection relation to user licenses, which the queues' agents
            // arrays and the Link/Unlink calls on agentQueues use.
            Aps("POST", "types/", J("{'id':'#agentQueue/1.0','relations':{'agents':{'type':'#userLicense/1.5','collection':true}}}"));
            Aps("POST", "types/", J("{'id':'#voiceGreeting/1.2','relations':{'agentQueues':{'type':'#agentQueue/1.0','collection':true}}}"));
            var li = Create("{'aps':{'id':'rg-li','type':'#lyncIntegration/1.10','package':{'id':'rg-pkg'}},'poolFqdn':'pool01.rg.local',"
                + "'preferredDomainController':'dc01.rg.local','windowsDomain':'rg.local','lyncSystemAdministratorUserName':'rgadmin',"
                + "'lyncSystemAdministratorPassword':'secret','xmlRpcUrl':'" + ProgramFixture.Poa + "/RPC2','baseMeetDomain':'meet.rg.local','validExtensionRanges':[]}");
            var pem = File.ReadAllText(Path.Combine(ProgramFixture.Root, "tests", "instance.pem"));
            li["aps"]["x509"] = new JObject { ["self"] = pem, ["controller"] = pem };
            // The install call; later requests carry Instance and rely on this having succeeded.
            Assert.Equal(HttpStatusCode.OK, App("POST", "lyncIntegration", li).StatusCode);
            _installed = true;
        }
        // subscriptionId 1009 is the suffix seen in Lync names, as in "sales (1009)" and "desk
        // (1009)".
        Create("{'aps':{'id':'~sub','type':'http://aps-standard.org/types/core/subscription/1.0'},'subscriptionId':1009}");
        Create("{'aps':{'id':'~org','type':'#organization/1.8'},'subscription':{'aps':{'id':'~sub'}},'lyncIntegration':{'aps':{'id':'rg-li'}}}");
        Create("{'aps':{'id':'~vgs','type':'#voiceGreetingService/1.0'},'identity':'" + Rgs + "','language':'en-US','defaultVoicePolicyName':'" + Policy
            + "','lyncIntegration':{'aps':{'id':'rg-li'}}}");
        for (var i = 1; i <= 3; i++)
        {
            Create("{'aps':{'id':'~lic" + i + "','type':'#userLicense/1.5'},'login':'agent" + i + "@org.rg','enterpriseVoiceEnabled':true,'organization':{'aps':{'id':'~org'}}}");
            Create("{'aps':{'id':'~ph" + i + "','type':'#phoneNumber/1.0'},'number':'+1 555 300 100" + i + "','displayNumber':'+1 (555) 300-100" + i + "'}");
        }
        // queues as APS and Lync hold them once provisioned (that job: AgentQueueIsProvisionedConfiguredLinkedAndDeleted)
        Create("{'aps':{'id':'~sales','type':'#agentQueue/1.0'},'name':'sales','queueId':'" + Rgs + "/q-sales','agents':[{'aps':{'id':'~lic1'}}]}");
        // ~sales has agent1 and ~support has agent2, so each starts with one agent.
        Create("{'aps':{'id':'~support','type':'#agentQueue/1.0'},'name':'support','queueId':'" + Rgs + "/q-support','agents':[{'aps':{'id':'~lic2'}}]}");
        // ~empty has no queueId and no agents; CallGroupNeedsAPhoneNumberAndAgents uses it to get
        // the "empty user groups" error.
        Create("{'aps':{'id':'~empty','type':'#agentQueue/1.0'},'name':'empty'}");
    }

    [Fact]
    public void VoiceGreetingServiceIsProvisionedConfiguredAndDeleted()
    {
        // Turns the only policy into "Tag:Other POA Voice Greeting Default Policy", so the Policy
        // tag checked below exists only if provisioning created it.
        File.WriteAllText(ProgramFixture.LyncState, State.Replace("Tag:", "Tag:Other "));
        // ~vgs2 is sent without language or defaultVoicePolicyName, so the program must fill in
        // Policy itself.
        var service = Provision("voiceGreetingServices", "{'aps':{'id':'~vgs2','type':'#voiceGreetingService/1.0'},'identity':'" + Rgs + "','lyncIntegration':{'aps':{'id':'rg-li'}}}");
        Assert.Equal(Policy, (string)service["defaultVoicePolicyName"]);
        Assert.Contains("Tag:" + Policy, Lync()["VoicePolicies"].Select(p => (string)p["Identity"]));

        Assert.Equal(HttpStatusCode.OK, App("PUT", "voiceGreetingServices/" + _p + "vgs2", service).StatusCode);
        // pool02.rg.local is not among State's pools. Only the error text is asserted, not the
        // status code.
        service["identity"] = "service:ApplicationServer:pool02.rg.local";
        Assert.Contains("invalid users group", Text(App("PUT", "voiceGreetingServices/" + _p + "vgs2", service)));
        Assert.Equal(HttpStatusCode.OK, App("DELETE", "voiceGreetingServices/" + _p + "vgs2").StatusCode);
    }

    [Fact]
    public void AgentQueueIsProvisionedConfiguredLinkedAndDeleted()
    {
        // Provision stores the program's answer, so queue carries the queueId and agentGroupId the
        // program assigned.
        var queue = Provision("agentQueues", "{'aps':{'id':'~desk','type':'#agentQueue/1.0'},'name':'desk','agentAlertTime':20,'agentParticipationPolicy':'Informal',"
            + "'overflow':{'action':'TargetSip','targetUri':'sip:boss@org.rg','count':5,'candidate':'OldestCall'},'timeout':{'action':'Voicemail','targetUri':'sip:agent1@org.rg','timeout':60},"
            + "'organization':{'aps':{'id':'~org'}},'voiceGreetingService':{'aps':{'id':'~vgs'}},'agents':[{'aps':{'id':'~lic1'}},{'aps':{'id':'~lic2'}}]}");
        var lyncQueue = Lync()["RgsQueues"].Single(q => (string)q["Identity"] == (string)queue["queueId"]);
        Assert.Equal("desk (1009)", (string)lyncQueue["Name"]);
        // The count of 5 becomes OverflowThreshold and the timeout of 60 becomes TimeoutThreshold.
        Assert.Equal(new[] { 5, 60 }, new[] { (int)lyncQueue["OverflowThreshold"], (int)lyncQueue["TimeoutThreshold"] });
        // Overflow action TargetSip maps to TransferToUri, with the same URI and candidate.
        Assert.Equal("TransferToUri sip:boss@org.rg OldestCall", lyncQueue["OverflowAction"]["Action"] + " " + lyncQueue["OverflowAction"]["Uri"] + " " + lyncQueue["OverflowCandidate"]);
        // Timeout action Voicemail maps to TransferToVoicemailUri.
        Assert.Equal("TransferToVoicemailUri sip:agent1@org.rg", lyncQueue["TimeoutAction"]["Action"] + " " + lyncQueue["TimeoutAction"]["Uri"]);
        // ~lic1 and ~lic2 appear as the SIP addresses of their logins, in that order.
        Assert.Equal(new[] { "sip:agent1@org.rg", "sip:agent2@org.rg" }, Agents(queue));

        queue["name"] = "front desk";
        queue["agentAlertTime"] = 45;
        // queue is the stored copy, so the PUT sends the program's own ids back with the changed
        // fields.
        Assert.Equal(HttpStatusCode.OK, App("PUT", "agentQueues/" + _p + "desk", queue).StatusCode);
        // Single proves the update edited the existing agent group instead of adding one. Its name
        // again gets the " (1009)" suffix.
        var group = Lync()["RgsAgentGroups"].Single();
        Assert.Equal("front desk (1009) 45", group["Name"] + " " + group["AgentAlertTime"]);

        // Link adds agent3 before agent1 is removed. The expected list is agent2 then agent3.
        Link("agentQueues", "desk", "agents", "lic3");
        Unlink("agentQueues", "desk", "agents", "lic1");
        Assert.Equal(new[] { "sip:agent2@org.rg", "sip:agent3@org.rg" }, Agents(queue));

        Assert.Equal(HttpStatusCode.OK, App("DELETE", "agentQueues/" + _p + "desk").StatusCode);
        // Deleting desk leaves only the two queues from State.
        Assert.Equal(2, Lync()["RgsQueues"].Count());
        Assert.Empty(Lync()["RgsAgentGroups"]);
    }

    [Fact]
    public void CallGroupIsProvisionedConfiguredAndDeleted()
    {
        // Phase "sync" asks only for acceptance: the program answers 202 with APS-Info and a
        // 15-second retry timeout and writes no workflow. RgsWorkflows is still absent, hence the
        // ?? new JArray().
        var first = CallGroup("cg", "'name':'Sales line','workflow':{'welcomeMessage':{'messageType':'Tts','textToSpeech':'Welcome'}},'phoneNumber':{'aps':{'id':'~ph1'}},"
            + "'schedule':{'isCustom':true,'businessHours':[{'dayOfWeek':'Monday','startTime':'09:00','endTime':'12:00','hasBreak':true,'startTime2':'13:00','endTime2':'17:00'}]},"
            + "'agentQueues':[{'aps':{'id':'~sales'}}]", "sync");
        Assert.Equal(HttpStatusCode.Accepted, first.StatusCode);
        Assert.Equal("Creating Lync call group 'Sales line'", first.Headers.GetValues("APS-Info").Single());
        Assert.Equal("15", first.Headers.GetValues("APS-Retry-Timeout").Single());
        Assert.Empty(Lync()["RgsWorkflows"] ?? new JArray());

        // The same stored resource sent again with phase "async" does the work, and Stored keeps
        // the program's answer.
        var group = Stored("cg", App("POST", "voiceGreetings", Get(_p + "cg"), "async"));
        var workflow = Workflow("Sales line");
        Assert.Equal("Sales line (+15553001001) sip:15553001001@org.rg tel:+15553001001", workflow["Name"] + " " + workflow["PrimaryUri"] + " " + workflow["LineUri"]);
        Assert.Equal((string)group["workflow"]["identity"], (string)workflow["Identity"]);
        Assert.Equal("sip:15553001001@org.rg", (string)Get(_p + "ph1")["ownerSip"]);
        Assert.Equal("+1 (555) 300-1001", (string)group["workflow"]["phoneNumber"]);
        Assert.Equal("TransferToQueue Welcome", workflow["DefaultAction"]["Action"] + " " + workflow["DefaultAction"]["Prompt"]["TextToSpeechPrompt"]);
        Assert.Equal(Rgs + "/q-sales", (string)workflow["DefaultAction"]["QueueID"]);
        var hours = Lync()["RgsHoursOfBusiness"].Single();
        Assert.Equal((string)group["schedule"]["identity"], (string)workflow["BusinessHoursID"]);
        // "09:00" is stored as "09:00:00". With hasBreak, the second span becomes MondayHours2.
        Assert.Equal("09:00:00-12:00:00 13:00:00-17:00:00", hours["MondayHours1"]["OpenTime"] + "-" + hours["MondayHours1"]["CloseTime"] + " " + hours["MondayHours2"]["OpenTime"] + "-" + hours["MondayHours2"]["CloseTime"]);
        // A contact for the workflow's SIP address gets Policy; the delete at the end must remove
        // it.
        Assert.Equal(Policy, (string)Contact("sip:15553001001@org.rg")["VoicePolicy"]);

        group["description"] = "front desk";
        Assert.Equal(HttpStatusCode.OK, App("PUT", "voiceGreetings/" + _p + "cg", group).StatusCode);
        Assert.Equal("front desk", (string)Workflow("Sales line")["Description"]);
        // The test stores nothing after this call, so the new name in the APS resource must come
        // from the program. "Sales%20desk" decodes to "Sales desk".
        Assert.Equal(HttpStatusCode.OK, App("PUT", "voiceGreetings/" + _p + "cg/rename?newName=Sales%20desk").StatusCode);
        Assert.Equal("Sales desk", (string)Get(_p + "cg")["name"]);
        Unlink("voiceGreetings", "cg", "phoneNumber", "ph1");
        // Without a number, LineUri is the empty string, not null.
        Assert.Equal("", (string)Workflow("Sales desk")["LineUri"]);
        Link("voiceGreetings", "cg", "phoneNumber", "ph2");
        // Linking ph2 changes both the name suffix and the line URI to the new number.
        Assert.Equal("Sales desk (+15553001002) tel:+15553001002", Workflow("Sales desk")["Name"] + " " + Workflow("Sales desk")["LineUri"]);

        Assert.Equal(HttpStatusCode.OK, App("DELETE", "voiceGreetings/" + _p + "cg").StatusCode);
        Assert.Empty(Lync()["RgsWorkflows"]);
        Assert.Empty(Lync()["RgsHoursOfBusiness"]);
        Assert.Null(Contact("sip:15553001001@org.rg"));
    }

    [Fact]
    public void AudioFileIsImportedIntoTheResponseGroupService()
    {
        // Five bytes are sent, so the imported file's Size is 5.
        var name = Upload("hold music.wav", new byte[] { 1, 2, 3, 4, 5 });
        var file = Lync()["RgsAudioFiles"].Single();
        Assert.Equal(name, (string)file["UniqueName"]);
        Assert.Equal(Rgs + " hold music.wav 5", file["Parent"] + " " + file["OriginalFileName"] + " " + file["Size"]);
        // The program keeps no copy of the upload in its App_Data/Files folder.
        Assert.Empty(Directory.GetFiles(Path.Combine(ProgramFixture.Root, "005_ProvisioningGateway", "App_Data", "Files")));
    }

    [Fact]
    public void VoiceGreetingProfileOperationsAnswerAsWritten()
    {
        var profile = Create("{'aps':{'id':'~vgp','type':'#voiceGreetingProfile/1.0'},'name':'IVR','workflowType':'Ivr','voiceGreetingService':{'aps':{'id':'~vgs'}}}");
        // Each profile operation only has to answer 200; the id x in the nested delete names no
        // resource.
        Assert.Equal(HttpStatusCode.OK, App("POST", "voiceGreetingProfiles", profile).StatusCode);
        Assert.Equal(HttpStatusCode.OK, App("PUT", "voiceGreetingProfiles/" + _p + "vgp", profile).StatusCode);
        Assert.Equal(HttpStatusCode.OK, App("POST", "voiceGreetingProfiles/" + _p + "vgp/voiceGreetings", profile).StatusCode);
        Assert.Equal(HttpStatusCode.OK, App("DELETE", "voiceGreetingProfiles/" + _p + "vgp/voiceGreetings/x").StatusCode);
        Assert.Equal(HttpStatusCode.OK, App("DELETE", "voiceGreetingProfiles/" + _p + "vgp").StatusCode);
        // Reading a profile answers 501.
        Assert.Equal(HttpStatusCode.NotImplemented, App("GET", "voiceGreetingProfiles/" + _p + "vgp").StatusCode);
    }

    [Fact]
    public void CallGroupNeedsAPhoneNumberAndAgents()
    {
        // Each invalid group is refused with 202 and a message in APS-Info, through Retry.
        Assert.Contains("not a valid call group", Retry(CallGroup("a", "'name':'A','agentQueues':[{'aps':{'id':'~sales'}}]")));
        Assert.Contains("no user group assigned", Retry(CallGroup("b", "'name':'B','phoneNumber':{'aps':{'id':'~ph1'}}")));
        Assert.Contains("empty user groups", Retry(CallGroup("c", "'name':'C','phoneNumber':{'aps':{'id':'~ph1'}},'agentQueues':[{'aps':{'id':'~empty'}}]")));
        // Null, not empty: none of the refusals wrote a workflow after the constructor reset the
        // state.
        Assert.Null(Lync()["RgsWorkflows"]);
    }

    [Fact]
    public void CallGroupNamesAndPrimaryUrisAreUnique()
    {
        // ~same has the same number as ~ph1 but no display number.
        Create("{'aps':{'id':'~same','type':'#phoneNumber/1.0'},'number':'+1 555 300 1001'}");
        Stored("a", CallGroup("a", "'name':'Main','phoneNumber':{'aps':{'id':'~ph1'}},'agentQueues':[{'aps':{'id':'~sales'}}]"));
        // A second "Main" is refused even though its phone number resource is different.
        Assert.Contains("already exists", Retry(CallGroup("b", "'name':'Main','phoneNumber':{'aps':{'id':'~same'}},'agentQueues':[{'aps':{'id':'~sales'}}]")));
        var other = Stored("c", CallGroup("c", "'name':'Other','phoneNumber':{'aps':{'id':'~same'}},'agentQueues':[{'aps':{'id':'~sales'}}]"));
        // With a different name, the reused number gets a primary URI with "-1" appended to keep
        // it unique.
        Assert.Equal("sip:15553001001-1@org.rg", (string)other["workflow"]["primaryUri"]);
        Assert.Equal(new[] { "sip:15553001001@org.rg", "sip:15553001001-1@org.rg" }, Lync()["RgsWorkflows"].Select(w => (string)w["PrimaryUri"]).OrderBy(u => u));
    }

    [Fact]
    public void OutOfHoursCallsFollowTheScheduleAction()
    {
        Stored("cg", CallGroup("cg", "'name':'Sales','phoneNumber':{'aps':{'id':'~ph1'}},'agentQueues':[{'aps':{'id':'~sales'}}]"));
        // agent2 has no HostedVoiceMail in State, so the program refuses it as out-of-hours user.
        Assert.Contains("no voicemail", Text(Link("voiceGreetings", "cg", "outOfHoursUser", "lic2")));
        Aps("DELETE", "resources/" + _p + "cg/outOfHoursUser/" + _p + "lic2");
        Link("voiceGreetings", "cg", "outOfHoursUser", "lic1");

        var schedule = J("{'isCustom':true,'businessHours':[{'dayOfWeek':'Tuesday','startTime':'08:00','endTime':'16:00'}],"
            + "'outOfBusinessHoursAction':{'action':'Voicemail'},'outOfBusinessHoursMessage':{'messageType':'Tts','textToSpeech':'Closed'}}");
        // The time zone comes from the query string; "Pacific%20Standard%20Time" decodes to the
        // name asserted below.
        Assert.Equal(HttpStatusCode.OK, App("PUT", "voiceGreetings/" + _p + "cg/configureSchedule?timeZone=Pacific%20Standard%20Time", schedule).StatusCode);
        var workflow = Workflow("Sales");
        var nbh = workflow["NonBusinessHoursAction"];
        // Voicemail becomes TransferToVoicemailUri with the out-of-hours user's SIP address, and
        // the message becomes the prompt.
        Assert.Equal("Pacific Standard Time TransferToVoicemailUri sip:agent1@org.rg Closed", workflow["TimeZone"] + " " + nbh["Action"] + " " + nbh["Uri"] + " " + nbh["Prompt"]["TextToSpeechPrompt"]);
        var hours = Lync()["RgsHoursOfBusiness"].Single();
        Assert.Equal((string)hours["Identity"], (string)workflow["BusinessHoursID"]);
        // Only Tuesday was given, so MondayHours1 is a JSON null and its Type prints as "Null".
        Assert.Equal("08:00:00 16:00:00 Null", hours["TuesdayHours1"]["OpenTime"] + " " + hours["TuesdayHours1"]["CloseTime"] + " " + hours["MondayHours1"].Type);
        var stored = Get(_p + "cg")["schedule"];
        Assert.Equal(hours["Identity"] + " sip:agent1@org.rg", stored["identity"] + " " + stored["outOfBusinessHoursAction"]["targetUri"]);

        // Changing lic1's login in APS alone does nothing until onUserLicenseChanged is called
        // with lic1 as the source.
        Aps("PUT", "resources/" + _p + "lic1", "{\"login\":\"agent2@org.rg\"}");
        Assert.Equal(HttpStatusCode.OK, App("POST", "voiceGreetings/" + _p + "cg/onUserLicenseChanged", J("{'source':{'id':'~lic1'}}")).StatusCode);
        Assert.Equal("sip:agent2@org.rg", (string)Workflow("Sales")["NonBusinessHoursAction"]["Uri"]);

        Unlink("voiceGreetings", "cg", "outOfHoursUser", "lic1");
        // Without an out-of-hours user, the Lync action becomes Terminate while the APS schedule
        // shows Disconnect.
        Assert.Equal("Terminate", (string)Workflow("Sales")["NonBusinessHoursAction"]["Action"]);
        Assert.Equal("Disconnect", (string)Get(_p + "cg")["schedule"]["outOfBusinessHoursAction"]["action"]);
    }

    [Fact]
    public void MusicOnHoldIsTheDefaultOrACustomAudioFile()
    {
        // Upload returns the unique name the program gave the imported file.
        var audio = Upload("music.wav", new byte[] { 1, 2 });
        Stored("a", CallGroup("a", "'name':'A','phoneNumber':{'aps':{'id':'~ph1'}},'agentQueues':[{'aps':{'id':'~sales'}}]"));
        // The audio file is referenced by that unique name in identity.
        Assert.Equal(HttpStatusCode.OK, App("PUT", "voiceGreetings/" + _p + "a/configureMusicOnHold", J("{'name':'music.wav','identity':'" + audio + "'}")).StatusCode);
        Assert.Equal(audio, (string)Workflow("A")["CustomMusicOnHoldFile"]["UniqueName"]);
        Assert.Equal(audio, (string)Get(_p + "a")["workflow"]["musicOnHold"]["identity"]);

        // an IVR call group whose welcome is the file that A holds gets its own copy; an answer whose submenu has no answers stays
        var ivr = Stored("b", CallGroup("b", "'name':'B','workflowType':'Ivr','phoneNumber':{'aps':{'id':'~ph2'}},'agentQueues':[{'aps':{'id':'~sales'}},{'aps':{'id':'~support'}}],"
            + "'workflow':{'welcomeMessage':{'messageType':'File','audioFile':{'name':'music.wav','identity':'" + audio + "'}}},"
            + "'menu':{'question':{'messageType':'Tts','textToSpeech':'Press 1 or 2'},'responses':[{'keypadResponse':'1','action':'Queue','agentQueueId':'~sales'},"
            + "{'keypadResponse':'2','action':'Queue','agentQueueId':'~support'},"
            + "{'keypadResponse':'3','action':'TransferToQuestion','question':{'question':{'messageType':'Tts','textToSpeech':'Soon'},'responses':[]}}]}"));
        // B's welcome names the same file A uses, yet B stores a different identity: its own copy.
        var copy = (string)ivr["workflow"]["welcomeMessage"]["audioFile"]["identity"];
        Assert.NotEqual(audio, copy);
        // The copy is attached to B's workflow in the state.
        Assert.Equal((string)Workflow("B")["Identity"], (string)Lync()["RgsAudioFiles"].Single(f => (string)f["UniqueName"] == copy)["Workflow"]);
        // Answers 1 and 2 carry their queue ids. Answer 3 has none, so its string ends with the
        // space.
        Assert.Equal(new[] { "TransferToQueue " + Rgs + "/q-sales", "TransferToQueue " + Rgs + "/q-support", "TransferToQuestion " },
            Workflow("B")["DefaultAction"]["Question"]["AnswerList"].Select(a => a["Action"]["Action"] + " " + a["Action"]["QueueID"]));

        // Null name and identity switch A back to default music on hold, shown as JSON null in
        // both Lync and APS.
        Assert.Equal(HttpStatusCode.OK, App("PUT", "voiceGreetings/" + _p + "a/configureMusicOnHold", J("{'name':null,'identity':null}")).StatusCode);
        Assert.Equal(JTokenType.Null, Workflow("A")["CustomMusicOnHoldFile"].Type);
        Assert.Equal(JTokenType.Null, Get(_p + "a")["workflow"]["musicOnHold"]["identity"].Type);
    }

    // JSON written with single quotes, "~" for this test's id prefix and "#" for the application's type prefix
    private JObject J(string json)
    {
        // Every "~" and "#" in the text is replaced, values included. For example '~lic1' becomes
        // _p + "lic1".
        return JObject.Parse(json.Replace("~", _p).Replace("#", "http://www.elratix.com/LyncHPv2/"));
    }

    private static ProgramFixture.Response Aps(string method, string path, object json = null)
    {
        // A JObject is sent compact; a string is sent as it is.
        return ProgramFixture.Send(method, ProgramFixture.Aps + "/aps/2/" + path, json == null ? null : json is JObject ? ((JObject)json).ToString(Formatting.None) : (string)json);
    }

    private static JObject Get(string id)
    {
        // The id must already carry the prefix; callers pass _p + id.
        return JObject.Parse(Aps("GET", "resources/" + id).Body);
    }

    private JObject Create(string json)
    {
        return JObject.Parse(Aps("POST", "resources/", J(json)).Body);
    }

    /// <summary>
    /// The response is returned undisposed so callers can read its status, headers and body.
    /// </summary>
    private static HttpResponseMessage App(string method, string path, JObject body = null, string phase = null)
    {
        var request = new HttpRequestMessage(new HttpMethod(method), ProgramFixture.App + "/aps/" + path);
        request.Headers.Add("APS-Instance-ID", Instance);
        request.Headers.Add("APS-Controller-URI", ProgramFixture.Aps + "/");
        if (phase != null)
        {
            // The header is sent only when a phase is given. CallGroup passes "async", and one
            // call passes "sync".
            request.Headers.Add("APS-Request-Phase", phase);
        }
        if (body != null)
        {
            request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
        }
        return Client.SendAsync(request).Result;
    }

    private static string Text(HttpResponseMessage response)
    {
        return response.Content.ReadAsStringAsync().Result;
    }

    // A failed call group creation answers 202 with the error in APS-Info, for the APS controller to try again.
    private static string Retry(HttpResponseMessage response)
    {
        // Fails the test if the program accepted the group with anything but 202.
        Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
        return response.Headers.GetValues("APS-Info").Single();
    }

    // As the APS controller provisions a resource: it is created, sent to the application, and keeps what the application returns.
    private JObject Provision(string service, string json)
    {
        // Strips the prefix because Stored adds _p again.
        var id = (string)Create(json)["aps"]["id"];
        return Stored(id.Substring(_p.Length), App("POST", service, Get(id)));
    }

    private JObject Stored(string id, HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Aps("PUT", "resources/" + _p + id, Text(response));
        return Get(_p + id);
    }

    // A call group created in APS and sent as the APS controller retries it (phase "async": the work is done).
    private HttpResponseMessage CallGroup(string id, string settings, string phase = "async")
    {
        var group = J("{'aps':{'id':'~" + id + "','type':'#voiceGreeting/1.2'},'workflowType':'QueueCall','workflow':{'agentAnonymity':false},"
            + "'organization':{'aps':{'id':'~org'}},'voiceGreetingService':{'aps':{'id':'~vgs'}}}");
        // Merge lets settings override the defaults, for example 'workflowType':'Ivr'. Nested
        // objects such as workflow are merged key by key, so agentAnonymity stays false.
        group.Merge(J("{" + settings + "}"));
        Aps("POST", "resources/", group);
        return App("POST", "voiceGreetings", Get(_p + id), phase);
    }

    private HttpResponseMessage Link(string service, string id, string relation, string target)
    {
        Aps("POST", "resources/" + _p + id + "/" + relation, "{\"aps\":{\"id\":\"" + _p + target + "\"}}");
        return App("POST", service + "/" + _p + id + "/" + relation, Get(_p + target));
    }

    private void Unlink(string service, string id, string relation, string target)
    {
        // The reverse of Link, but here the program's answer must be 200.
        Aps("DELETE", "resources/" + _p + id + "/" + relation + "/" + _p + target);
        Assert.Equal(HttpStatusCode.OK, App("DELETE", service + "/" + _p + id + "/" + relation + "/" + _p + target).StatusCode);
    }

    private string Upload(string name, byte[] content)
    {
        // The body is the base64 text of the bytes, not JSON. The name is escaped, so "hold
        // music.wav" goes as "hold%20music.wav".
        var request = new HttpRequestMessage(HttpMethod.Post, ProgramFixture.App + "/aps/organizations/" + _p + "org/uploadAudioFile?name="
            + Uri.EscapeDataString(name) + "&rgServiceIdentity=" + Uri.EscapeDataString(Rgs)) { Content = new StringContent(Convert.ToBase64String(content)) };
        request.Headers.Add("APS-Instance-ID", Instance);
        request.Headers.Add("APS-Controller-URI", ProgramFixture.Aps + "/");
        var response = Client.SendAsync(request).Result;
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The program answers with a JSON string holding the file's unique name.
        return JsonConvert.DeserializeObject<string>(Text(response));
    }

    private static JObject Lync()
    {
        // Read from disk on every call, so each check sees the program's latest write.
        return JObject.Parse(File.ReadAllText(ProgramFixture.LyncState));
    }

    private static JToken Workflow(string name)
    {
        // Matches "name (" at the start. "Sales" does not match "Sales line (+1...)", and Single
        // throws on no match or several.
        return Lync()["RgsWorkflows"].Single(w => ((string)w["Name"]).StartsWith(name + " ("));
    }

    private static JToken Contact(string sip)
    {
        // Null when no user has that SIP address.
        return Lync()["Users"].SingleOrDefault(u => (string)u["SipAddress"] == sip);
    }

    private string[] Agents(JObject queue)
    {
        // The queue must be the stored copy with the program's agentGroupId; addresses come back
        // in state order.
        return Lync()["RgsAgentGroups"].Single(g => (string)g["Identity"] == (string)queue["agentGroupId"])["AgentsByUri"].Select(a => (string)a).ToArray();
    }
}
