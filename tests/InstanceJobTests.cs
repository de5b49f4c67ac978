/*
 * Drives the program's instance, organization and organization profile endpoints end to end. App
 * sends a request for an instance through ProgramFixture, Create and Res post and read resources
 * in the APS, and LyncState and SaveLyncState read and rewrite the JSON file the Lync side works
 * on. Every test object resets that file with Lync() and then relies on the one installation of
 * Instance. Organization builds a full organization with its subscription, licenses and users.
 * Tests then call an endpoint and check the resulting state, polling with WaitFor where the work
 * runs in the background.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static ProgramFixture;

/// <summary>
/// The jobs of the application instance, organizations and organization profiles as the APS controller calls them,
/// read back in the responses and in the APS, POA and Lync stand-ins' state.
/// </summary>
[Collection("program")]
public class InstanceJobTests
{
    /// <summary>
    /// T prefixes every type id of the package. Pool is the pool FQDN shared by the Lync state, the
    /// integration resource and the RGS identities checked below.
    /// </summary>
    private const string Instance = "7c1d2e3f-0000-4000-8000-000000000007", T = "http://www.elratix.com/LyncHPv2/", Pool = "pool01.inst.local";
    /// <summary>
    /// Static and lazy, so the installation of Instance runs once for all tests of the class, on
    /// the first constructor call; later tests only read its cached outcome.
    /// </summary>
    private static readonly Lazy<bool> Installed = new Lazy<bool>(() => Install(Instance).Status == HttpStatusCode.OK);

    public InstanceJobTests()
    {
        // This runs before Installed is read, so the first installation already sees this state.
        // Because xUnit builds a new object per test, every test starts from the same Lync state.
        Lync();
        Assert.True(Installed.Value);
    }

    /// <summary>
    /// A string body is sent as it is (the base64 photo below); anything else is serialized as
    /// JSON. The instance defaults to Instance.
    /// </summary>
    private static ProgramFixture.Response App(string method, string path, object body = null, string instance = Instance) =>
        ProgramFixture.Send(method, path, body == null ? null : body as string ?? JsonConvert.SerializeObject(body), instance);

    /// <summary>
    /// The aps block is added to the given fields, and a type without an http prefix is taken as
    /// relative to T. Status defaults to aps:ready, and the APS answer is returned as the created
    /// resource.
    /// </summary>
    private static JObject Create(string id, string type, object fields, string status = "aps:ready")
    {
        var o = JObject.FromObject(fields);
        o["aps"] = JObject.FromObject(new { id, type = type.StartsWith("http") ? type : T + type, status });
        return (JObject)ApsRequest("POST", "resources/", o);
    }

    private static JObject Res(string id) => (JObject)ApsRequest("GET", "resources/" + id);

    // the Lync state: a pool, a DC with the Lync administrator and the global dial plan
    private static void Lync() => File.WriteAllText(ProgramFixture.LyncState, JsonConvert.SerializeObject(new
    {
        Pools = new[] { new { Fqdn = Pool } },
        DomainControllers = new[] { new { HostName = "dc01.inst.local", Domain = "inst.local" } },
        Users = new[] { new { SamAccountName = "lyncadmin", UserPrincipalName = "lyncadmin@inst.local", Password = "secret" } },
        DialPlans = new[] { new { Identity = "Global" } }
    }));

    private static JObject LyncState() => JObject.Parse(File.ReadAllText(ProgramFixture.LyncState));

    private static void SaveLyncState(JObject state) => File.WriteAllText(ProgramFixture.LyncState, state.ToString());

    /// <summary>
    /// Polls up to 60 times, a second apart, giving background work about a minute. The final
    /// Assert evaluates done once more, so a late success still passes.
    /// </summary>
    private static void WaitFor(Func<bool> done)
    {
        for (var i = 0; i < 60 && !done(); i++)
            Thread.Sleep(1000);
        Assert.True(done());
    }

    private static void AssertFails(ProgramFixture.Response response, string message)
    {
        Assert.Equal(HttpStatusCode.InternalServerError, response.Status);
        // A failure is expected as HTTP 500 with a JSON body, and only part of its message field
        // is compared.
        Assert.Contains(message, (string)JObject.Parse(response.Body)["message"]);
    }

    private static JObject Li(object changes = null)
    {
        // Both certificates of the integration resource are the test instance.pem, and XML-RPC
        // points at ProgramFixture.Poa.
        var pem = File.ReadAllText(Path.Combine(ProgramFixture.Root, "tests", "instance.pem"));
        var li = JObject.FromObject(new
        {
            aps = new { id = "inst-li", type = T + "lyncIntegration/1.10", status = "aps:ready", x509 = new { self = pem, controller = pem }, package = new { id = "inst-pkg" } },
            poolFqdn = Pool, preferredDomainController = "dc01.inst.local", lyncSystemAdministratorUserName = "lyncadmin", lyncSystemAdministratorPassword = "secret",
            xmlRpcUrl = ProgramFixture.Poa + "/RPC2", xmlRpcLogin = "poa", xmlRpcPassword = "poa", baseMeetDomain = "meet.inst.com", dialinUrl = "https://dialin.inst.com",
            enableExtensionsConfiguration = true, defaultInitialExtension = 100, validExtensionRanges = new[] { new { start = 100, end = 199 }, new { start = 500, end = 599 } },
            requirePhoneNumber = false, enableFederation = true
        });
        if (changes != null)
        {
            // Json.NET's Merge replaces scalar properties but by default concatenates arrays. A
            // validExtensionRanges change is therefore appended to the two ranges above: a change
            // of 300-200 sends 100-199, 500-599 and 300-200.
            li.Merge(JObject.FromObject(changes));
        }
        return li;
    }

    // installs the instance as APS does: the resource is there first, then the endpoint is called
    private static ProgramFixture.Response Install(string instance, object changes = null)
    {
        // Version 4.7 of the package is what the installation reports back as packageVersion.
        ApsRequest("PUT", "packages/inst-pkg", new { name = "LyncHPv2", version = "4.7", release = "250" });
        // The resource is posted only when reading it gives no aps block, so a second installation
        // under another instance id reuses the same inst-li.
        if (Res("inst-li")["aps"] == null)
        {
            ApsRequest("POST", "resources/", Li());
        }
        return App("POST", "/aps/lyncIntegration", Li(changes), instance);
    }

    // the types whose relations the jobs follow (posted before each organization: other tests post these types too)
    private static void Types()
    {
        // Each entry reads "type:relation:target,...". Split with a count of 2 cuts only at the
        // first colon; each relation then splits into name and target, and a trailing * marks a
        // collection. For example, "lyncIntegration/1.10:organizations*:organization/1.8" posts T
        // + "lyncIntegration/1.10" with relation organizations to T + "organization/1.8",
        // collection true.
        foreach (var t in new[] { "lyncIntegration/1.10:organizations*:organization/1.8", "organizationProfile/2.6:organizations*:organization/1.8",
            "organization/1.8:lyncIntegration:lyncIntegration/1.10,organizationProfile:organizationProfile/2.6,userLicenses*:userLicense/1.5,voiceGreetings*:voiceGreeting/1.2,userADBindings*:userADBinding/2.0" })
        {
            var p = t.Split(new[] { ':' }, 2);
            ApsRequest("POST", "types/", new
            {
                id = T + p[0],
                relations = p[1].Split(',').Select(r => r.Split(':')).ToDictionary(r => r[0].TrimEnd('*'), r => new { type = T + r[1], collection = r[0].EndsWith("*") })
            });
        }
        ApsRequest("POST", "types/", new { id = "http://elratix.com/aps/types/pa/service-user/1.0", implements = new[] { "http://aps-standard.org/types/core/service-user/1.0" } });
    }

    private static int _counter;

    /// <summary>
    /// Adds ++_counter to the tick remainder times 100 and pads the sum to 12 digits. Counter 3
    /// with Ticks % 1000000 = 123456 gives 12345603, so the id ends in 000012345603. The tick part
    /// varies the ids between runs; the counter varies them between calls.
    /// </summary>
    private static string NewId() => "7a000000-0000-4000-8000-" + (++_counter + DateTime.Now.Ticks % 1000000 * 100).ToString("D12");

    // an organization with its subscription, the profile "inst-op", two ready licenses (one of an EV profile, no phone),
    // their service users (also in POA) and their Lync users in the organization's tenant; an old one has no version
    private static string Organization(string status = "aps:provisioning", bool old = false)
    {
        Types();
        var org = NewId();
        // NewId has just incremented _counter, so the subscription number follows the same counter
        // as the id.
        var sub = 700000 + _counter;
        Create("inst-ev", "userProfile/1.0", new { name = "EV", sku = "6SH-00002", conferencingPolicyName = "Gold" });
        Create("inst-std", "userProfile/1.0", new { name = "Std", sku = "6QH-00002" });
        Create("inst-op", "organizationProfile/2.6", new { name = "Profile", baseMeetDomain = "meet.profile.com", enableFederation = true, lyncIntegration = Link("inst-li") });
        // its resources: type, APS id, usage, limit ("" for unlimited)
        var resources = "userProfile/1.0:inst-ev:3:10 userProfile/1.0:inst-std:5:5 phoneNumberBlock/1.1:b:1:4 phoneNumberBlock/1.1:c:9: phoneNumberBlockType/1.0:inst-bt-big:2:2 phoneNumberBlockType/1.0:inst-bt-small:0:2";
        Create("sub-" + org, "http://aps-standard.org/types/core/subscription/1.0", new
        {
            subscriptionId = sub,
            resources = resources.Split(' ').Select(r => r.Split(':')).Select((r, i) => new { apsType = T + r[0], apsId = r[1], id = i, usage = int.Parse(r[2]), limit = r[3] == "" ? null : (int?)int.Parse(r[3]) })
        });
        Create("inst-bt-big", "phoneNumberBlockType/1.0", new { name = "Big", blockSize = 100 });
        Create("inst-bt-small", "phoneNumberBlockType/1.0", new { name = "Small", blockSize = 10 });
        // a ready organization has its profile linked already
        Create(org, "organization/1.8", new
        {
            enableFederation = false, lyncIntegration = Link("inst-li"), subscription = Link("sub-" + org),
            organizationProfile = status == "aps:ready" ? Link("inst-op") : null, organizationVersion = old ? null : (int?)248, initialExtension = old ? null : (int?)100
        }, status);
        var users = new JArray();
        // Each entry is login prefix:user profile:enterprise voice. "free::" splits into free, ""
        // and "", so that user gets a service user and a POA user but no license and no Lync user.
        foreach (var u in new[] { "ev:inst-ev:true", "std:inst-std:false", "free::" })
        {
            var p = u.Split(':');
            var login = p[0] + "@" + org + ".com";
            // ++_counter sets the user id here, and the POA post reuses the same _counter value,
            // so both places hold one user id.
            Create("su-" + p[0] + org, "http://elratix.com/aps/types/pa/service-user/1.0", new { login, displayName = p[0], subscriptionId = sub, userId = 700000 + ++_counter });
            ProgramFixture.Post(ProgramFixture.Poa + "/users", JsonConvert.SerializeObject(new { login, user_id = 700000 + _counter, subscription_id = sub, dn = "", services = new string[0] }));
            if (p[1] != "")
            {
                Create("lic-" + p[0] + org, "userLicense/1.5", new
                {
                    login, phone = "", enterpriseVoiceEnabled = bool.Parse(p[2]), lyncUserProfileId = p[1], serviceUserId = "su-" + p[0] + org,
                    organization = Link(org), serviceUser = Link("su-" + p[0] + org), userProfile = Link(p[1])
                });
                // SamAccountName is the prefix plus the current counter. msRTCSIP-TenantId ties
                // the Lync user to the organization, and the later checks select on it.
                users.Add(new JObject
                {
                    ["SamAccountName"] = p[0] + _counter, ["UserPrincipalName"] = login, ["DistinguishedName"] = "CN=" + p[0] + _counter + ",OU=" + org + ",DC=inst,DC=local",
                    ["SipAddress"] = "sip:" + login, ["RegistrarPool"] = Pool, ["Enabled"] = true, ["msRTCSIP-TenantId"] = org
                });
            }
        }
        var state = LyncState();
        ((JArray)state["Users"]).Merge(users);
        // Merge on the Users array appends the new users to those already in the file before it is
        // written back.
        SaveLyncState(state);
        return org;
    }

    /// <summary>
    /// Single throws unless exactly one federation configuration has the identity
    /// Tenant:&lt;org&gt;.
    /// </summary>
    private static JToken Federation(string org) => LyncState()["TenantFederationConfigurations"].Single(c => (string)c["Identity"] == "Tenant:" + org);

    /// <summary>
    /// Provisioning sends the organization resource as the APS holds it at this moment.
    /// </summary>
    private static ProgramFixture.Response Provision(string org) => App("POST", "/aps/organizations", Res(org));

    [Fact]
    public void InstanceIsInstalledWithItsPoliciesAndUninstalled()
    {
        const string other = "7c1d2e3f-0000-4000-8000-0000000000b7";
        // The instance's certificate files are named after its id in the program's App_Data/certs
        // folder.
        var certs = Path.Combine(ProgramFixture.Root, "005_ProvisioningGateway", "App_Data", "certs", other);

        var response = Install(other);
        Assert.Equal("4.7", (string)JObject.Parse(response.Body)["packageVersion"]);
        // The .uri file holds the controller address of the installation, with a trailing slash.
        Assert.Equal(ProgramFixture.Aps + "/", File.ReadAllText(certs + ".uri"));
        Assert.True(File.Exists(certs + ".controller.cert"));
        var lync = LyncState();
        // Besides Gold, Platinum and Silver, the installation creates the application's own
        // disabled conferencing policy and its voice greeting voice policy.
        Assert.Equal(new[] { "Tag:POA Disabled Conferencing Policy", "Tag:Gold", "Tag:Platinum", "Tag:Silver" }, lync["ConferencingPolicies"].Select(p => (string)p["Identity"]));
        Assert.Equal("Tag:POA Voice Greeting Default Policy", (string)lync["VoicePolicies"].Single()["Identity"]);

        // the lists leave out the policies of the application itself
        Assert.Equal("[\"Gold\",\"Platinum\",\"Silver\"]", App("GET", "/aps/lyncIntegration/inst-li/conferencingPolicies", instance: other).Body);
        // With the application's own voice policy left out, the voice policy list holds only an
        // empty string.
        Assert.Equal("[\"\"]", App("GET", "/aps/lyncIntegration/inst-li/voicePolicies", instance: other).Body);
        Assert.Equal(Pool, (string)JObject.Parse(App("GET", "/aps/lyncIntegration/inst-li/full", instance: other).Body)["poolFqdn"]);

        Assert.Equal(HttpStatusCode.OK, App("DELETE", "/aps/lyncIntegration/inst-li", instance: other).Status);
        // Removal deletes the instance's certificate and URI files.
        Assert.False(File.Exists(certs + ".cert") || File.Exists(certs + ".uri"));
    }

    [Fact]
    public void ExtensionRangesMustStartBeforeTheyEnd()
    {
        // Through Li's array merge, the range 300-200 is sent after the two valid ones, so one bad
        // range rejects the installation.
        AssertFails(Install(Instance, new { validExtensionRanges = new[] { new { start = 300, end = 200 } } }), "Extension range");
        var same = Li(new { validExtensionRanges = new[] { new { start = 100, end = 199 }, new { start = 150, end = 150 } } });
        // After the merge, the ranges are 100-199, 500-599, 100-199 and 150-150; the update is
        // refused with the same message.
        AssertFails(App("PUT", "/aps/lyncIntegration/inst-li", same), "Extension range");
    }

    [Fact]
    public void ConfigureRecomputesEnterpriseVoiceWhenAPhoneNumberIsRequired()
    {
        var org = Organization("aps:ready");
        var withPhone = Create("lic-phone" + org, "userLicense/1.5", new { login = "p@x.com", phone = "155501", enterpriseVoiceEnabled = true, lyncUserProfileId = "inst-ev", organization = Link(org) });
        // Once a phone number is required, enterprise voice stays only on licenses that have a
        // phone. lic-ev has an empty phone and loses it, the new license keeps it, and lic-std
        // never had it.
        Assert.Equal(HttpStatusCode.OK, App("PUT", "/aps/lyncIntegration/inst-li", Li(new { requirePhoneNumber = true })).Status);
        Assert.False((bool)Res("lic-ev" + org)["enterpriseVoiceEnabled"]);
        Assert.True((bool)Res((string)withPhone["aps"]["id"])["enterpriseVoiceEnabled"]);
        Assert.False((bool)Res("lic-std" + org)["enterpriseVoiceEnabled"]);
    }

    [Fact]
    public void RgsIdentityIsValidatedAgainstTheResponseGroupServices()
    {
        // An RGS identity is accepted only when its service names Pool.
        Assert.Equal("true", App("GET", "/aps/lyncIntegration/inst-li/validateRgsIdentity?rgsIdentity=service:ApplicationServer:" + Pool).Body);
        Assert.Equal("false", App("GET", "/aps/lyncIntegration/inst-li/validateRgsIdentity?rgsIdentity=service:ApplicationServer:other.inst.local").Body);
    }

    [Fact]
    public void UpgradeRunsTheStepsOfTheVersionsAfterTheOldOne()
    {
        var org = Organization("aps:ready", true);
        // The profile's federation flag starts cleared; only the 4.5.227 upgrade below sets it
        // again.
        ApsRequest("PUT", "resources/inst-op", new { enableFederation = (bool?)null });
        // every license without a SAM account name (of any test) has its AD account
        var state = LyncState();
        // The query spans the licenses of all tests. Each license with a login gets an AD user
        // sam-<license id> with that UPN, so the SAM account name step can find a user for each
        // such login.
        foreach (var l in ApsRequest("GET", "resources/?implementing(" + T + "userLicense/1.5),eq(samAccountName,null())").Where(l => l["login"] != null))
        {
            ((JArray)state["Users"]).Add(JObject.FromObject(new { SamAccountName = "sam-" + (string)l["aps"]["id"], UserPrincipalName = (string)l["login"] }));
        }
        SaveLyncState(state);
        Func<string, string, ProgramFixture.Response> upgrade = (v, r) => App("POST", "/aps/lyncIntegration/inst-li/upgrade", Li(new { packageVersion = v, packageRelease = r }));

        // 4.7.247: only the organizations' policies (every organization is then at version 248)
        Assert.Equal(HttpStatusCode.OK, upgrade("4.7", "247").Status);
        Assert.Equal(248, (int)Res(org)["organizationVersion"]);
        Assert.Contains(LyncState()["OrganizationalUnits"], ou => (string)ou["msRTCSIP-TenantId"] == org);
        Assert.Null((string)Res("lic-ev" + org)["samAccountName"]);
        Assert.Equal(JTokenType.Null, Res("inst-op")["enableFederation"]?.Type ?? JTokenType.Null);

        // 4.6.240: dial plans of the organizations before 243, extensions, SAM account names, policies
        ApsRequest("PUT", "resources/" + org, new { organizationVersion = 240 });
        Assert.Equal(HttpStatusCode.OK, upgrade("4.6", "240").Status);
        Assert.Equal(100, (int)Res(org)["initialExtension"]);
        Assert.Equal(248, (int)Res(org)["organizationVersion"]);
        // The expected name starts with ev: it is the Lync user that Organization wrote for this
        // login. That user comes before the sam- entry added above for the same login.
        Assert.StartsWith("ev", (string)Res("lic-ev" + org)["samAccountName"]);
        Assert.All(LyncState()["Users"].Where(u => (string)u["msRTCSIP-TenantId"] == org), u => Assert.Equal(org, (string)u["DialPlan"]));
        Assert.Equal(JTokenType.Null, Res("inst-op")["enableFederation"]?.Type ?? JTokenType.Null);

        // 4.5.227: also the profiles' federation
        Assert.Equal(HttpStatusCode.OK, upgrade("4.5", "227").Status);
        Assert.True((bool)Res("inst-op")["enableFederation"]);

        // a license whose login AD does not know stops the upgrade
        ApsRequest("PUT", "resources/lic-std" + org, new { samAccountName = (string)null, login = "ghost@nowhere.com" });
        AssertFails(upgrade("4.7", "244"), "Can't find SAM Account Name for ghost@nowhere.com");
        // Giving the license a SAM account name again keeps it out of the
        // eq(samAccountName,null()) query above.
        ApsRequest("PUT", "resources/lic-std" + org, new { samAccountName = "ghost" });
    }

    [Fact]
    public void OrganizationsGetTheirTenantAndAreInitializedThenRemoved()
    {
        // Both organizations start as aps:provisioning without a profile.
        var orgs = new[] { Organization(), Organization() };
        foreach (var org in orgs)
        {
            var response = Provision(org);
            Assert.Equal(HttpStatusCode.OK, response.Status);
            Assert.Equal(248, (int)JObject.Parse(response.Body)["organizationVersion"]);
        }
        var lync = LyncState();
        // The constructor reset the state, so the OUs are exactly these two tenants in
        // provisioning order, and the dial plans after Global are their tags.
        Assert.Equal(orgs, lync["OrganizationalUnits"].Select(ou => (string)ou["msRTCSIP-TenantId"]));
        Assert.Equal(orgs.Select(o => "Tag:" + o), lync["DialPlans"].Skip(1).Select(p => (string)p["Identity"]));

        // the background initialization links the profile and sets the status
        WaitFor(() => orgs.All(o => (string)Res(o)["aps"]["status"] == "lync:ready"));
        var profile = (string)Res(orgs[0])["organizationProfile"]["aps"]["id"];
        Assert.Equal(profile, (string)Res(orgs[1])["organizationProfile"]["aps"]["id"]);
        // The count is at least 2, because organizations of other tests may link the same profile.
        Assert.True(int.Parse(App("GET", "/aps/organizationProfiles/" + profile + "/organizationsCount").Body) >= 2);
        // Deleting one organization removes its OU and dial plan and leaves the other
        // organization's.
        Assert.Equal(HttpStatusCode.OK, App("DELETE", "/aps/organizations/" + orgs[0]).Status);
        lync = LyncState();
        Assert.Equal(orgs[1], (string)lync["OrganizationalUnits"].Single()["msRTCSIP-TenantId"]);
        Assert.DoesNotContain(lync["DialPlans"], p => (string)p["Identity"] == "Tag:" + orgs[0]);
    }

    [Fact]
    public void FederationIsSwitchedForTheTenantInTheBackground()
    {
        var org = Organization("aps:ready");
        var o = "/aps/organizations/" + org;
        Provision(org);
        var body = Res(org);
        body["enableFederation"] = true;
        body["federatedDomains"] = JObject.FromObject(new { activeDomainList = "AllowDomains", allowedDomains = new[] { "partner.com", "Partner.com", "other.org" }, blockedDomains = new string[0] });

        var response = JObject.Parse(App("PUT", o, body).Body);
        // The response reports LyncConfiguring at once and keeps the first spelling of the
        // case-insensitive duplicate partner.com. The tenant becomes LyncReady only later, so the
        // status is polled.
        Assert.Equal("LyncConfiguring", (string)response["lyncStatus"]["status"]);
        Assert.Equal(new[] { "partner.com", "other.org" }, response["federatedDomains"]["allowedDomains"].Values<string>());
        WaitFor(() => (string)Res(org)["lyncStatus"]?["status"] == "LyncReady");
        var federation = Federation(org);
        Assert.True((bool)federation["AllowFederatedUsers"]);
        Assert.Equal(new[] { "partner.com", "other.org" }, federation["AllowedDomains"]["AllowedDomain"].Select(d => (string)d["Domain"]));

        // other domains with federation on: at once; federation off: in the background
        body = Res(org);
        body["federatedDomains"] = JObject.FromObject(new { activeDomainList = "BlockDomains", allowedDomains = new string[0], blockedDomains = new[] { "spam.com" } });
        // Federation stays on and only the list changes, to BlockDomains. The response already
        // says LyncReady, and the tenant allows all known domains except spam.com.
        Assert.Equal("LyncReady", (string)JObject.Parse(App("PUT", o, body).Body)["lyncStatus"]["status"]);
        federation = Federation(org);
        Assert.True((bool)federation["AllowedDomains"]["AllowAllKnownDomains"]);
        Assert.Equal("spam.com", (string)federation["BlockedDomains"].Single()["Domain"]);
        // Turning federation off goes back to background work, so the flag in the Lync state is
        // polled.
        body["enableFederation"] = false;
        App("PUT", o, body);
        WaitFor(() => !(bool)Federation(org)["AllowFederatedUsers"]);

        // the photos setting
        body = Res(org);
        body["enablePhotosFromADOnly"] = true;
        App("PUT", o, body);
        // The single client policy then shows photos from AD only.
        Assert.Equal("PhotosFromADOnly", (string)LyncState()["ClientPolicies"].Single()["DisplayPhoto"]);
    }

    [Fact]
    public void FederatedDomainsAreValidated()
    {
        var org = Organization("aps:ready");
        var o = "/aps/organizations/" + org;
        Func<string, string[], string[], ProgramFixture.Response> put = (list, allowed, blocked) =>
        {
            var body = Res(org);
            body["enableFederation"] = true;
            body["federatedDomains"] = JObject.FromObject(new { activeDomainList = list, allowedDomains = allowed, blockedDomains = blocked });
            return App("PUT", o, body);
        };
        // bad_domain and -x.com are named in the order sent, while ok.com passes.
        AssertFails(put("AllowDomains", new[] { "ok.com", "bad_domain", "-x.com" }, null), "Invalid allowed domains: bad_domain, -x.com.");
        // A 64-character label is longer than the 63 a DNS label allows, so the domain is refused.
        AssertFails(put("BlockDomains", null, new[] { "a." + new string('b', 64) + ".com" }), "Invalid blocked domains");
        // The list named by activeDomainList must have domains: an empty allowed list or a missing
        // blocked list is refused even when the other list has domains.
        AssertFails(put("AllowDomains", new string[0], new[] { "ok.com" }), "External domains list was not provided.");
        AssertFails(put("BlockDomains", new[] { "ok.com" }, null), "External blocked domains list was not provided.");
        // An activeDomainList that is neither of the two values is accepted.
        Assert.Equal(HttpStatusCode.OK, put("Unknown", new[] { "ok.com" }, null).Status);
    }

    [Fact]
    public void DisablingAndEnablingReachesUsersAndResponseGroups()
    {
        var org = Organization("aps:ready");
        var o = "/aps/organizations/" + org;
        var workflow = "service:ApplicationServer:" + Pool + "/" + org;
        var state = LyncState();
        state["RgsWorkflows"] = JArray.FromObject(new[] { new { Identity = workflow, Name = "Sales", PrimaryUri = "sip:sales@" + org + ".com", Active = true } });
        SaveLyncState(state);
        Create("vg-" + org, "voiceGreeting/1.2", new { name = "Sales", workflow = new { identity = workflow }, organization = Link(org) });
        // True only when every Lync user of the tenant and the workflow all have the given state.
        Func<bool, bool> all = enabled =>
            LyncState()["Users"].Where(u => (string)u["msRTCSIP-TenantId"] == org).All(u => (bool)u["Enabled"] == enabled)
            && (bool)LyncState()["RgsWorkflows"].Single(w => (string)w["Identity"] == workflow)["Active"] == enabled;

        Assert.Equal(HttpStatusCode.OK, App("PUT", o + "/disable").Status);
        Assert.True(all(false));
        Assert.Equal(HttpStatusCode.OK, App("PUT", o + "/enable").Status);
        Assert.True(all(true));
        // enabling creates the AD bindings of the licenses
        Assert.Equal(new[] { "su-ev" + org, "su-std" + org }, ApsRequest("GET", "resources/" + org + "/userADBindings/").Select(b => (string)b["serviceUserId"]).OrderBy(s => s));
    }

    [Fact]
    public void OrganizationOperationsReadUsersSettingsAndPhotos()
    {
        var org = Organization("aps:ready");
        var o = "/aps/organizations/" + org;
        var users = JArray.Parse(App("GET", o + "/allUsers").Body);
        // Each license carries its service user under serviceUserInfo, and the unlicensed free
        // user appears with the status available.
        Assert.Equal("su-ev" + org, (string)users.Single(u => (string)u["aps"]["id"] == "lic-ev" + org)["serviceUserInfo"]["aps"]["id"]);
        Assert.Contains(users, u => (string)u["aps"]["id"] == "lic-std" + org);
        Assert.Equal("available", (string)users.Single(u => (string)u["login"] == "free@" + org + ".com")["aps"]["status"]);
        // Each item of availableServiceUsers is a pair with the service user under Key.
        Assert.Contains(JArray.Parse(App("GET", o + "/availableServiceUsers").Body), p => (string)p["Key"]["login"] == "free@" + org + ".com");
        var settings = JObject.Parse(App("GET", o + "/actualLyncIntegrationSettings").Body);
        Assert.Equal("meet.profile.com", (string)settings["baseMeetDomain"]);
        Assert.Equal(Pool, (string)settings["poolFqdn"]);

        // a license's extension goes to its service user
        ApsRequest("PUT", "resources/lic-ev" + org, new { extension = 101 });
        // The changed event for the license copies its extension 101 to the service user's
        // telVoice.
        Assert.Equal(HttpStatusCode.OK, App("POST", o + "/onUserLicenseChanged", new { source = new { id = "lic-ev" + org }, @event = "http://aps-standard.org/core/events/changed" }).Status);
        Assert.Equal("101", (string)Res("su-ev" + org)["telVoice"]);

        // a photo cut to the given rectangle and stored in POA as a JPEG; a service user of another subscription has none
        string png;
        // A blank 120 by 90 PNG, base64-encoded, which App sends as a raw string body.
        using (var bitmap = new Bitmap(120, 90))
        using (var stream = new MemoryStream())
        {
            bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            png = Convert.ToBase64String(stream.ToArray());
        }
        var path = o + "/setServiceUserPhoto?userId=su-ev" + org;
        // Cutting at 10,5 with a size of 60 by 40 stores a 60 by 40 JPEG.
        Assert.Equal(HttpStatusCode.OK, App("POST", path + "&x=10&y=5&width=60&height=40", png).Status);
        Func<string, string> photo = id => JsonConvert.DeserializeObject<string>(App("GET", o + "/getServiceUserPhoto?userId=" + id).Body);
        using (var image = Image.FromStream(new MemoryStream(Convert.FromBase64String(photo("su-ev" + org)))))
        {
            Assert.Equal(new Size(60, 40), image.Size);
            Assert.Equal(System.Drawing.Imaging.ImageFormat.Jpeg, image.RawFormat);
        }
        // Without a rectangle, the photo is stored as posted and reads back unchanged.
        Assert.Equal(HttpStatusCode.OK, App("POST", path, png).Status);
        Assert.Equal(png, photo("su-ev" + org));
        // A service user id the APS does not hold fails with "has no subscription".
        AssertFails(App("GET", o + "/getServiceUserPhoto?userId=su-ev" + NewId()), "has no subscription");
    }

    [Fact]
    public void AvailableLimitsKeepWhatIsLeftOrUnlimited()
    {
        var org = Organization("aps:ready");
        // Subscription resources carry apsId and the other items aps.id; either one gives the id.
        Func<string, string[]> ids = op => JArray.Parse(App("GET", "/aps/organizations/" + org + "/" + op).Body).Select(r => (string)(r["apsId"] ?? r["aps"]["id"])).ToArray();

        // profiles by SKU, block types by size
        Assert.Equal(new[] { "inst-std", "inst-ev" }, ids("availableUserProfiles"));
        // What is left is the limit minus the usage. inst-ev has 10 - 3 = 7 and inst-std 5 - 5 =
        // 0, so a minimum of 1 keeps only inst-ev.
        Assert.Equal(new[] { "inst-ev" }, ids("availableUserProfiles?minAvailableLimit=1"));
        Assert.Equal(new[] { "inst-bt-small", "inst-bt-big" }, ids("availablePhoneNumberBlockTypes"));
        // inst-bt-big has 2 - 2 = 0 left and inst-bt-small has 2 - 0 = 2, which meets a minimum of
        // 2.
        Assert.Equal(new[] { "inst-bt-small" }, ids("availablePhoneNumberBlockTypes?minAvailableLimit=2"));
        // Block b has 4 - 1 = 3 left and c has no limit, so a minimum of 3 keeps both and a
        // minimum of 4 keeps only c.
        Assert.Equal(new[] { "b", "c" }, ids("availablePhoneNumberBlockLimits?minAvailableLimit=3"));
        Assert.Equal(new[] { "c" }, ids("availablePhoneNumberBlockLimits?minAvailableLimit=4"));
    }

    [Fact]
    public void OrganizationProfilesNeedAFreeMeetDomain()
    {
        var profile = Create("op-" + NewId(), "organizationProfile/2.6", new { name = "Other", baseMeetDomain = "meet.free.com", lyncIntegration = Link("inst-li") });
        var id = (string)profile["aps"]["id"];
        var state = LyncState();
        // The global Meet simple URL already uses meet.taken.com.
        state["SimpleUrlConfigurations"] = JArray.Parse("[{Identity:'Global',SimpleUrl:[{Component:'Meet',ActiveUrl:'https://meet.taken.com/Meet'}]}]");
        SaveLyncState(state);

        Assert.Equal(HttpStatusCode.OK, App("POST", "/aps/organizationProfiles", profile).Status);
        profile["baseMeetDomain"] = "meet.taken.com";
        // Moving the profile to the taken domain fails, and the message names the URL that is in
        // use.
        AssertFails(App("PUT", "/aps/organizationProfiles/" + id, profile), "https://meet.taken.com");
        // No organization links the new profile, and deleting it then succeeds.
        Assert.Equal("0", App("GET", "/aps/organizationProfiles/" + id + "/organizationsCount").Body);
        Assert.Equal(HttpStatusCode.OK, App("DELETE", "/aps/organizationProfiles/" + id).Status);
    }
}
