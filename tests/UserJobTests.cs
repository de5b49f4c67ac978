/*
 * Drives the program's user endpoints over HTTP the way the APS controller calls them, then checks
 * the effects in the Lync state file, in the POA user list and in APS resources. A lazily run
 * Seed, forced by the constructor, writes the first Lync state, registers the APS types,
 * provisions the integration and both organizations through the program, and creates zones,
 * service users, phone numbers and profiles once for every test of the class. Each test works on
 * its own users from Users, so tests sharing the seeded state do not collide. Licenses go through
 * License and Provision: create in APS, call the sync phase, bind, call the async phase, then
 * write the result back as ready.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static ProgramFixture;

/// <summary>
/// The user jobs (userProfiles, userLicenses, userADBindings) as the APS controller calls them, on users of two
/// organizations, read back in the Lync, POA and APS stand-ins' state.
/// </summary>
[Collection("program")]
public class UserJobTests
{
    /// <summary>
    /// Instance goes out as APS-Instance-ID on every call; T is the prefix Create puts before short
    /// type names; Ev2 matches Ev, but only v1 uses it, so changing it in the events test leaves
    /// the other Ev licenses alone.
    /// </summary>
    private const string Instance = "9d6c1f3a-2b4e-4c8d-9e0f-7a1b2c3d4e58", T = "http://www.elratix.com/LyncHPv2/",
        ServiceUser = "http://aps-standard.org/types/core/service-user/1.0", Zone = "http://aps-standard.org/types/dns/zone/1.0",
        OrgA = "0e8a0000-0000-4000-8000-00000000000a", OrgB = "0e8a0000-0000-4000-8000-00000000000b",
        Ev = "ul-prof-ev", Std = "ul-prof-std", Ev2 = "ul-prof-ev2";
    /// <summary>
    /// Static and lazy, so Seed runs once, when the first test is constructed. A throwing Seed is
    /// cached by Lazy and fails every later test the same way.
    /// </summary>
    private static readonly Lazy<bool> Seeded = new Lazy<bool>(Seed);
    /// <summary>
    /// One shared client with a timeout far above the 100-second default, so slow program calls are
    /// not cut off.
    /// </summary>
    private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
    // user: organization, user id in POA, login domain, with a phone number
    private static readonly string[] Users = { "p1:A:1:alpha.com:+", "l1:A:4:alpha.com:+", "l2:A:5:alpha.com:",
        "v1:B:6:delta.com:+", "d1:A:7:epsilon.com:+", "m1:A:9:alpha.com:", "m2:A:10:alpha.com:+" };

    public UserJobTests()
    {
        // Reading Value is what triggers Seed; it returns true, so the assertion only fails if
        // Seed throws.
        Assert.True(Seeded.Value);
    }

    /// <summary>
    /// One answer from the program: status, raw body and the first APS-Info header value, or null
    /// when that header is absent.
    /// </summary>
    private class Answer
    {
        public HttpStatusCode Status;
        public string Body, Info;
        /// <summary>
        /// Parses Body on every read, so each caller gets a fresh object it can change without
        /// touching earlier ones.
        /// </summary>
        public JObject Json => JObject.Parse(Body);
    }

    /// <summary>
    /// Calls the program as the controller does, pointing it back at ProgramFixture.Aps. The phase
    /// header is sent only when given, and the call blocks on the task results.
    /// </summary>
    private static Answer App(string method, string path, object body = null, string phase = null)
    {
        var request = new HttpRequestMessage(new HttpMethod(method), ProgramFixture.App + path);
        request.Headers.Add("APS-Instance-ID", Instance);
        request.Headers.Add("APS-Controller-URI", ProgramFixture.Aps + "/");
        if (phase != null)
            request.Headers.Add("APS-Request-Phase", phase);
        if (body != null)
            request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        // The body is read before the response is disposed at the end of the using.
        using (var response = Client.SendAsync(request).Result)
            return new Answer
            {
                Status = response.StatusCode, Body = response.Content.ReadAsStringAsync().Result,
                Info = response.Headers.TryGetValues("APS-Info", out var v) ? v.First() : null
            };
    }

    /// <summary>
    /// Adds an aps section to the given fields, posts the resource to APS and returns APS's copy,
    /// which callers pass on to the program. A short type such as "userProfile/1.0" gets T in
    /// front; a full URI such as Zone is kept as is.
    /// </summary>
    private static JObject Create(string id, string type, object fields)
    {
        var o = JObject.FromObject(fields);
        o["aps"] = JObject.FromObject(new { id, type = type.StartsWith("http") ? type : T + type, status = "aps:provisioning" });
        return (JObject)ApsRequest("POST", "resources/", o);
    }

    /// <summary>
    /// Any organization letter other than "A" maps to OrgB; an unknown user makes First throw.
    /// </summary>
    private static string Org(string user) => Users.First(u => u.StartsWith(user + ":")).Split(':')[1] == "A" ? OrgA : OrgB;

    private static string Login(string user) => user + "@" + Users.First(u => u.StartsWith(user + ":")).Split(':')[3];

    private static string Dn(string user) => $"CN={user},OU={Org(user)},DC=hosting,DC=local";

    /// <summary>
    /// Rereads the whole state file on each call, so it sees whatever the program wrote last; it
    /// throws if the account is missing.
    /// </summary>
    private static JObject Lync(string user) =>
        (JObject)JObject.Parse(File.ReadAllText(ProgramFixture.LyncState))["Users"].First(u => (string)u["SamAccountName"] == user);

    /// <summary>
    /// Returns null when there is no matching rule or no rule list at all, which is how the tests
    /// check that a rule is gone.
    /// </summary>
    private static JToken Rule(string user) =>
        JObject.Parse(File.ReadAllText(ProgramFixture.LyncState))["VoiceNormalizationRules"]?.FirstOrDefault(r => ((string)r["Identity"]).EndsWith("ul-lic-" + user));

    /// <summary>
    /// Looks the zone up by name, then lists the source of each of its records; it throws if no
    /// zone has that name.
    /// </summary>
    private static string[] Records(string domain) =>
        ApsRequest("GET", $"resources/{ApsRequest("GET", $"resources/?implementing({Zone}),eq(name,{domain})")[0]["aps"]["id"]}/records").Select(r => (string)r["source"]).ToArray();

    /// <summary>
    /// Matches the POA user by the string "90" plus the user's id, as Seed posted it, and returns
    /// that user's bindings array.
    /// </summary>
    private static JArray Bindings(string user) => (JArray)JArray.Parse(ProgramFixture.Send("GET", ProgramFixture.Poa + "/users").Body).First(u => (string)u["user_id"] == "90" + Users.First(x => x.StartsWith(user + ":")).Split(':')[2])["bindings"];

    private static void AssertFails(Answer answer, string message)
    {
        // The body is checked first and shown as the failure message, so a wrong answer shows what
        // the program said.
        Assert.True(answer.Body.Contains(message), answer.Body);
        Assert.Equal(HttpStatusCode.InternalServerError, answer.Status);
    }

    private static bool Seed()
    {
        // The admin account and password match the credentials given to lyncIntegration below;
        // each Users entry gets an account whose UPN and DN come from Login and Dn.
        var lync = JObject.FromObject(new
        {
            Pools = new[] { new { Fqdn = "pool01.hosting.local" } },
            DomainControllers = new[] { new { HostName = "dc01.hosting.local", Domain = "hosting.local" } },
            Users = new[] { new { SamAccountName = "lyncadmin", UserPrincipalName = "lyncadmin@hosting.local", Password = "secret", DistinguishedName = "CN=lyncadmin,CN=Users,DC=hosting,DC=local" } }
                .Concat(Users.Select(u => u.Split(':')[0]).Select(u => new { SamAccountName = u, UserPrincipalName = Login(u), Password = "", DistinguishedName = Dn(u) })),
            VoicePolicies = new[] { new { Identity = "Tag:VP1" } }
        });
        // Written before the program is first called, so provisioning the integration and
        // organizations finds these pools, controllers and accounts.
        File.WriteAllText(ProgramFixture.LyncState, lync.ToString());
        foreach (var t in new[]
        {
            new { id = T + "organization/1.8", r = "userLicenses*:userLicense/1.5,serviceUsers*:" + ServiceUser + ",lyncIntegration:lyncIntegration/1.10,organizationProfile:organizationProfile/2.6" },
            new { id = T + "userLicense/1.5", r = "organization:organization/1.8,userProfile:userProfile/1.0,phoneNumber:phoneNumber/1.0,serviceUser:" + ServiceUser },
            new { id = T + "userProfile/1.0", r = "userLicenses*:userLicense/1.5" },
            new { id = T + "phoneNumber/1.0", r = "userLicense:userLicense/1.5" },
            new { id = T + "userADBinding/2.0", r = "organization:organization/1.8" },
            new { id = Zone, r = "records*:http://aps-standard.org/types/dns/record/1.0" },
        })
        {
            // Each relation spec splits on its first colon only, so a type URI keeps its own
            // colon: "serviceUser:" + ServiceUser gives relation serviceUser of type ServiceUser,
            // and "userLicenses*:userLicense/1.5" gives a collection relation userLicenses of type
            // T + "userLicense/1.5".
            ApsRequest("POST", "types/", new
            {
                t.id,
                relations = t.r.Split(',').Select(p => p.Split(new[] { ':' }, 2)).ToDictionary(p => p[0].TrimEnd('*'), p => new { type = p[1].StartsWith("http") ? p[1] : T + p[1], collection = p[0].EndsWith("*") })
            });
        }
        ApsRequest("PUT", "packages/ul-pkg", new { name = "LyncHPv2", version = "4.7", release = "248" });
        // The same certificate serves as both the instance's and the controller's.
        var pem = File.ReadAllText(Path.Combine(ProgramFixture.Root, "tests", "instance.pem"));
        // The valid extension range 100 to 199 set here is what the extension test relies on: 250
        // is refused, 120 accepted.
        var li = Create("ul-li", "lyncIntegration/1.10", new
        {
            poolFqdn = "pool01.hosting.local", preferredDomainController = "dc01.hosting.local", lyncSystemAdministratorUserName = "lyncadmin",
            lyncSystemAdministratorPassword = "secret", xmlRpcUrl = ProgramFixture.Poa + "/RPC2", baseMeetDomain = "meet.hoster.com",
            autodiscoverFqdn = "lyncdiscover.hoster.com", edgeDomain = "sip.hoster.com", edgePort = 443, enableFederation = true,
            enableExtensionsConfiguration = true, defaultInitialExtension = 100, validExtensionRanges = new[] { new { start = 100, end = 199 } }
        });
        // Added to the returned copy only, so the program receives the certificates and package
        // link but APS's stored resource does not get them from this call.
        li["aps"]["x509"] = JObject.FromObject(new { self = pem, controller = pem });
        li["aps"]["package"] = JObject.FromObject(new { id = "ul-pkg" });
        Assert.Equal(HttpStatusCode.OK, App("POST", "/aps/lyncIntegration", li).Status);
        Create("ul-oprof", "organizationProfile/2.6", new { name = "Profile", lyncIntegration = Link("ul-li") });
        foreach (var org in new[] { OrgA, OrgB })
        {
            // The subscription ids 9001 and 9002 reappear as the POA users' subscription_id and
            // the service users' subscriptionId.
            Create(org + "-sub", "http://aps-standard.org/types/core/subscription/1.0", new { subscriptionId = org == OrgA ? 9001 : 9002 });
            var o = Create(org, "organization/1.8", new { enableFederation = true, lyncIntegration = Link("ul-li"), organizationProfile = Link("ul-oprof"), subscription = Link(org + "-sub") });
            Assert.Equal(HttpStatusCode.OK, App("POST", "/aps/organizations", o).Status);
        }
        // gamma.com has no user at first; the events test moves v1 there and expects its records.
        foreach (var domain in new[] { "alpha.com", "delta.com", "epsilon.com", "gamma.com" })
            Create("ul-zone-" + domain, Zone, new { name = domain });
        foreach (var u in Users.Select(x => x.Split(':')))
        {
            // The POA user must exist with the organization's subscription before a license is
            // provisioned, since the program's bindings are read back from this list.
            ProgramFixture.Post(ProgramFixture.Poa + "/users", JsonConvert.SerializeObject(new { login = Login(u[0]), user_id = int.Parse("90" + u[2]), subscription_id = Org(u[0]) == OrgA ? 9001 : 9002, dn = Dn(u[0]) }));
            Create("ul-su-" + u[0], ServiceUser, new { login = Login(u[0]), displayName = u[0].ToUpper() });
            // Only entries ending in "+" get a phone number; l2, m1 and m2's licenses here rely on
            // that.
            if (u[4] == "+")
                Create("ul-ph-" + u[0], "phoneNumber/1.0", new { number = "+1 555 010 00" + u[2], displayNumber = "+1 (555) 010-00" + u[2], systemNumber = "1555010000" + u[2] });
        }
        // Ev and Ev2 share SKU and policies; Std uses another SKU with no policies.
        Profile(Ev, "6TH-00002", "Gold", "VP1");
        Profile(Ev2, "6TH-00002", "Gold", "VP1");
        Profile(Std, "6QH-00002", "", "");
        return true;
    }

    private static JObject Profile(string id, string sku, string conferencing, string voice)
    {
        var profile = Create(id, "userProfile/1.0", new { sku, name = id, conferencingPolicyName = conferencing, voicePolicyName = voice, archiveMessages = true, lyncIntegration = Link("ul-li") });
        // Overwrites the link's href in the returned copy only, so the program sees it when this
        // copy is posted to it.
        profile["lyncIntegration"]["aps"]["href"] = "/aps/2/resources/ul-li";
        return profile;
    }

    // a license as APS holds it when it calls the endpoint; ev: Enterprise Voice with the user's phone number
    private static JObject License(string user, string profile, int? extension = null, string id = null) =>
        Create(id ?? "ul-lic-" + user, "userLicense/1.5", new
        {
            login = Login(user), displayName = user.ToUpper(), enterpriseVoiceEnabled = extension != null, extension,
            organization = Link(Org(user)), serviceUser = Link("ul-su-" + user), userProfile = Link(profile),
            phoneNumber = extension == null ? null : Link("ul-ph-" + user)
        });

    // what APS does when the program creates a userADBinding: it provisions it through the endpoint
    private static void BindAll(string user)
    {
        // Provisions every binding APS holds for the user's service user, including ones the
        // program created, and marks each ready as APS would.
        foreach (var binding in ApsRequest("GET", $"resources/?implementing({T}userADBinding/2.0),eq(serviceUserId,ul-su-{user})"))
        {
            Assert.Equal(HttpStatusCode.OK, App("POST", "/aps/userADBindings", binding).Status);
            ApsRequest("PUT", "resources/" + binding["aps"]["id"], new { aps = new { status = "aps:ready" } });
        }
    }

    // provisions a license as APS does: the sync phase is deferred, the async phase does the work; the user's AD
    // binding is provisioned first (as APS provisions the binding that the program creates), unless retried
    private static JObject Provision(string user, string profile, int? extension = null, bool bindFirst = true)
    {
        // The default license id "ul-lic-" + user is what the final PUT below writes back to.
        var license = License(user, profile, extension);
        var first = App("POST", "/aps/userLicenses", license, "sync");
        Assert.Equal(HttpStatusCode.Accepted, first.Status);
        Assert.Equal("Assigning Lync license for user " + Login(user), first.Info);
        // Without this, the async phase meets a service user with no AD binding and must be
        // retried.
        if (bindFirst)
        {
            Create("ul-bind-" + user, "userADBinding/2.0", new { serviceUserId = "ul-su-" + user, organization = Link(Org(user)) });
            BindAll(user);
        }
        var answer = App("POST", "/aps/userLicenses", license, "async");
        // The retry path: the program answers 202 and names the error; once the binding it created
        // is provisioned, the same async call succeeds.
        if (!bindFirst)
        {
            Assert.Equal(HttpStatusCode.Accepted, answer.Status);
            Assert.Contains("after 'Service user has no Active Directory binding.' error", answer.Info);
            BindAll(user);
            answer = App("POST", "/aps/userLicenses", license, "async");
        }
        Assert.Equal(HttpStatusCode.OK, answer.Status);
        var result = answer.Json;
        // The program's answer becomes the stored license, so later reads of ul-lic-user show its
        // computed fields.
        result["aps"]["status"] = "aps:ready";
        ApsRequest("PUT", "resources/ul-lic-" + user, result);
        return result;
    }

    [Fact]
    public void UserProfilesValidateTheirPoliciesAndCountLicenses()
    {
        var ok = App("POST", "/aps/userProfiles", Profile("ul-prof-ok", "6TH-00002", "Gold", "VP1"));
        Assert.Equal(HttpStatusCode.OK, ok.Status);
        // The 6QH SKU profile comes back with empty policy names although Gold and VP1 were sent.
        var std = App("POST", "/aps/userProfiles", Profile("ul-prof-nov", "6QH-00002", "Gold", "VP1")).Json;
        Assert.Equal("", (string)std["conferencingPolicyName"]);
        Assert.Equal("", (string)std["voicePolicyName"]);

        // The body is JSON, so quotes in the message arrive escaped; the expected text therefore
        // contains a backslash before each quote.
        AssertFails(App("POST", "/aps/userProfiles", Profile("ul-prof-bad", "6RH-00002", "Copper", null)), "conferencing policy \\\"Copper\\\" is not registered");
        // A fresh parse of the accepted profile, changed only in its voice policy.
        var changed = ok.Json;
        changed["voicePolicyName"] = "VPX";
        AssertFails(App("PUT", "/aps/userProfiles/ul-prof-ok", changed), "voice policy \\\"VPX\\\" specified for the user profile is not registered");

        // The count is 1 only as long as no other license links ul-prof-ok.
        Create("ul-lic-count", "userLicense/1.5", new { login = "c@alpha.com", userProfile = Link("ul-prof-ok") });
        Assert.Equal("1", App("GET", "/aps/userProfiles/ul-prof-ok/licensesCount").Body);
        // The 6QH profile has no license, and its delete is answered OK.
        Assert.Equal(HttpStatusCode.OK, App("DELETE", "/aps/userProfiles/ul-prof-nov").Status);
    }

    [Fact]
    public void LicenseIsProvisionedIntoTheTenantOfItsOrganization()
    {
        // bindFirst false makes this the test of the retried async phase.
        var p1 = Provision("p1", Ev, 101, bindFirst: false);
        Assert.Equal("p1", (string)p1["samAccountName"]);
        // The license's phone is the phone number's displayNumber: "+1 (555) 010-00" + "1".
        Assert.Equal("+1 (555) 010-001", (string)p1["phone"]);
        Assert.Equal(Ev, (string)p1["lyncUserProfileId"]);

        var user = Lync("p1");
        Assert.Equal(OrgA, (string)user["msRTCSIP-TenantId"]);
        Assert.Equal("sip:p1@alpha.com", (string)user["SipAddress"]);
        Assert.Equal("pool01.hosting.local", (string)user["RegistrarPool"]);
        Assert.True((bool)user["EnterpriseVoiceEnabled"]);
        Assert.Equal("tel:+1555010001", (string)user["LineURI"]);
        Assert.Equal(new[] { "Gold", "VP1", "POA Archiving Policy", OrgA },
            new[] { "ConferencingPolicy", "VoicePolicy", "ArchivingPolicy", "DialPlan" }.Select(k => (string)user[k]));
        // the extension dials the number in the organization's dial plan
        Assert.Equal(new[] { OrgA + "/ul-lic-p1", "^101$", "+1555010001" }, new[] { "Identity", "Pattern", "Translation" }.Select(k => (string)Rule("p1")[k]));
        // Federation is on for the tenant, matching enableFederation on the organization.
        Assert.True((bool)JObject.Parse(File.ReadAllText(ProgramFixture.LyncState))["TenantFederationConfigurations"].First(c => (string)c["Identity"] == "Tenant:" + OrgA)["AllowFederatedUsers"]);

        // the POA binding carries the organization's subscription; APS holds the service user's number and the links
        Assert.Equal(9001, (int)Bindings("p1").Single()["subscription_id"]);
        // accountName is the phone's systemNumber "1555010000" + "1"; extension and subscriptionId
        // are read back as strings.
        var serviceUser = ApsRequest("GET", "resources/ul-su-p1");
        Assert.Equal(new[] { "15550100001", "101", "9001" }, new[] { "accountName", "extension", "subscriptionId" }.Select(k => (string)serviceUser[k]));
        Assert.Contains("ul-su-p1", ApsRequest("GET", $"resources/{OrgA}/serviceUsers").Select(u => (string)u["aps"]["id"]));
        Assert.Equal(new[] { "onPhoneNumberChanged", "onServiceUserChanged", "onUserProfileChanged" },
            ApsRequest("GET", "resources/ul-lic-p1/aps/subscriptions").Select(x => (string)x["handler"]).OrderBy(x => x));
        Assert.Equal(new[] { "_sip._tls", "_sipfederationtls._tcp", "lyncdiscover" }, Records("alpha.com").OrderBy(x => x));
    }

    [Fact]
    public void LicenseValidationRefusesMistakes()
    {
        // Created in APS only; its existence is what makes the second m1 license fail at the sync
        // phase.
        License("m1", Std);
        AssertFails(App("POST", "/aps/userLicenses", License("m1", Std, id: "ul-lic-m1b"), "sync"), "Service user already has business phones license assigned");

        // Every case below posts a changed clone, so each starts from this unchanged license.
        var license = License("m2", Ev, 105);
        Func<Action<JObject>, Answer> post = change =>
        {
            var body = (JObject)license.DeepClone();
            change(body);
            return App("POST", "/aps/userLicenses", body, "sync");
        };
        // The unchanged license passes validation and is deferred with 202.
        Assert.Equal(HttpStatusCode.Accepted, post(b => { }).Status);
        AssertFails(post(b => b["lyncUserProfileId"] = Std), "Service user license contains invalid profile ID");
        AssertFails(post(b => b["userProfile"] = JObject.FromObject(Link(Std))), "as it does not have Enterprise voice enabled");
        AssertFails(post(b => b["phone"] = "+1 999"), "It is not allowed to assign user enterprise profile voice another phone");
        AssertFails(post(b => { b.Remove("phoneNumber"); b["phone"] = "+1 999"; }), "requires phone number to be specified");
        AssertFails(post(b => b["enterpriseVoiceEnabled"] = false), "is not supposed to have any phones assigned");

        // The SKU comes back as a JSON string, quotes included.
        Assert.Equal("\"6TH-00002\"", App("GET", "/aps/userLicenses/ul-lic-m2/sku").Body);
        var settings = App("GET", "/aps/userLicenses/ul-lic-m2/actualLyncIntegrationSettings").Json;
        Assert.Equal("sip.hoster.com", (string)settings["edgeDomain"]);
        // The answer leaves out the administrator password.
        Assert.Null(settings["lyncSystemAdministratorPassword"]);
        // Asking for OrgB's settings for a license of OrgA is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, App("GET", "/aps/userLicenses/ul-lic-m2/actualLyncIntegrationSettings?organizationId=" + OrgB).Status);
    }

    [Fact]
    public void ExtensionsAreCheckedAndLinksChangeThePhoneNumberAndTheProfile()
    {
        // l1 is EV with extension 110, l2 is a Std license without phone.
        var l1 = Provision("l1", Ev, 110);
        Provision("l2", Std);
        // an extension within the service's ranges, not used by another license of the organization
        Create("ul-lic-x140", "userLicense/1.5", new { login = "x@alpha.com", extension = 140, serviceUser = Link("ul-su-m1"), organization = Link(OrgA) });
        // 250 is outside the integration's 100 to 199 range.
        l1["extension"] = 250;
        AssertFails(App("PUT", "/aps/userLicenses/ul-lic-l1", l1), "is not in range defined by service");
        // 140 belongs to ul-lic-x140 in the same organization.
        l1["extension"] = 140;
        AssertFails(App("PUT", "/aps/userLicenses/ul-lic-l1", l1), "is in use by");
        l1["extension"] = 120;
        Assert.Equal(HttpStatusCode.OK, App("PUT", "/aps/userLicenses/ul-lic-l1", l1).Status);
        Assert.Equal("^120$", (string)Rule("l1")["Pattern"]);
        // Stores the accepted extension in APS, as the controller would after the update.
        ApsRequest("PUT", "resources/ul-lic-l1", new { extension = 120 });

        // The link is removed in APS first, then the program is told; it clears the Lync line, the
        // rule, the license's phone and extension, and the phone subscription.
        ApsRequest("DELETE", "resources/ul-lic-l1/phoneNumber/ul-ph-l1");
        Assert.Equal(HttpStatusCode.OK, App("DELETE", "/aps/userLicenses/ul-lic-l1/phoneNumber/ul-ph-l1").Status);
        Assert.Equal("", (string)Lync("l1")["LineURI"]);
        Assert.Null(Rule("l1"));
        var license = ApsRequest("GET", "resources/ul-lic-l1");
        Assert.Equal("", (string)license["phone"]);
        Assert.Null((int?)license["extension"]);
        Assert.DoesNotContain("onPhoneNumberChanged", ApsRequest("GET", "resources/ul-lic-l1/aps/subscriptions").Select(x => (string)x["handler"]));

        ApsRequest("POST", "resources/ul-lic-l1/phoneNumber", Link("ul-ph-l1"));
        // The new extension is set in APS before the program is told of the relinked phone, and
        // the rule pattern shows it read 111.
        ApsRequest("PUT", "resources/ul-lic-l1", new { extension = 111 });
        Assert.Equal(HttpStatusCode.OK, App("POST", "/aps/userLicenses/ul-lic-l1/phoneNumber", ApsRequest("GET", "resources/ul-ph-l1")).Status);
        // l1's POA id 4 gives system number "15550100004", hence this line URI.
        Assert.Equal("tel:+1555010004", (string)Lync("l1")["LineURI"]);
        Assert.Equal("^111$", (string)Rule("l1")["Pattern"]);
        Assert.Equal("+1 (555) 010-004", (string)ApsRequest("GET", "resources/ul-lic-l1")["phone"]);

        // l2's Std profile is not EV, so linking a phone to it fails.
        AssertFails(App("POST", "/aps/userLicenses/ul-lic-l2/phoneNumber", ApsRequest("GET", "resources/ul-ph-l1")), "Non-EV service user cannot be assigned a phone");
        // The Std profile has an empty conferencing policy, and l2's Lync account holds this
        // policy name.
        Assert.Equal("POA Disabled Conferencing Policy", (string)Lync("l2")["ConferencingPolicy"]);
        // Relinks the profile in APS, then posts the new profile to the program, which moves l2 to
        // Gold and EV.
        ApsRequest("POST", "resources/ul-lic-l2/userProfile", Link(Ev));
        Assert.Equal(HttpStatusCode.OK, App("POST", "/aps/userLicenses/ul-lic-l2/userProfile", ApsRequest("GET", "resources/" + Ev)).Status);
        Assert.Equal("Gold", (string)Lync("l2")["ConferencingPolicy"]);
        Assert.True((bool)Lync("l2")["EnterpriseVoiceEnabled"]);
        Assert.Equal(Ev, (string)ApsRequest("GET", "resources/ul-lic-l2")["lyncUserProfileId"]);
        Assert.Equal(HttpStatusCode.OK, App("DELETE", "/aps/userLicenses/ul-lic-l2/userProfile/" + Ev).Status);
    }

    [Fact]
    public void EventsFollowTheirSources()
    {
        // a user of the other organization, with the same extension as p1 (extensions are unique in an organization)
        Provision("v1", Ev2, 101);
        // v1 is in OrgB, so its tenant and rule identity use OrgB even with the same extension as
        // p1.
        Assert.Equal(OrgB, (string)Lync("v1")["msRTCSIP-TenantId"]);
        Assert.Equal(OrgB + "/ul-lic-v1", (string)Rule("v1")["Identity"]);
        // Posts a changed event whose source id names the changed resource; the program rereads it
        // from APS.
        Func<string, string, Answer> notify = (handler, source) =>
            App("POST", "/aps/userLicenses/ul-lic-v1/" + handler, new { source = new { id = source }, @event = "http://aps-standard.org/core/events/changed" });

        ApsRequest("PUT", "resources/" + Ev2, new { conferencingPolicyName = "Platinum" });
        Assert.Equal(HttpStatusCode.OK, notify("onUserProfileChanged", Ev2).Status);
        Assert.Equal("Platinum", (string)Lync("v1")["ConferencingPolicy"]);

        // Line URI digits come from the new number: "+1 555 010 0099" gives tel:+15550100099.
        ApsRequest("PUT", "resources/ul-ph-v1", new { number = "+1 555 010 0099", displayNumber = "+1 (555) 010-0099" });
        Assert.Equal(HttpStatusCode.OK, notify("onPhoneNumberChanged", "ul-ph-v1").Status);
        Assert.Equal("tel:+15550100099", (string)Lync("v1")["LineURI"]);
        Assert.Equal("+1 (555) 010-0099", (string)ApsRequest("GET", "resources/ul-lic-v1")["phone"]);

        // the service user's login moves to another domain: in AD, in POA and in APS
        var state = JObject.Parse(File.ReadAllText(ProgramFixture.LyncState));
        // The login moves in three places before the event: Lync account, POA user and APS service
        // user.
        state["Users"].First(u => (string)u["SamAccountName"] == "v1")["UserPrincipalName"] = "v1@gamma.com";
        File.WriteAllText(ProgramFixture.LyncState, state.ToString());
        // Keeps user_id 906 and the bindings read just before, so only the login changes in POA.
        ProgramFixture.Post(ProgramFixture.Poa + "/users", JsonConvert.SerializeObject(new { login = "v1@gamma.com", user_id = 906, subscription_id = 9002, dn = Dn("v1"), bindings = Bindings("v1") }));
        ApsRequest("PUT", "resources/ul-su-v1", new { login = "v1@gamma.com", displayName = "Vee" });
        Assert.Equal(HttpStatusCode.OK, notify("onServiceUserChanged", "ul-su-v1").Status);
        Assert.Equal("sip:v1@gamma.com", (string)Lync("v1")["SipAddress"]);
        Assert.Equal("v1@gamma.com", (string)ApsRequest("GET", "resources/ul-lic-v1")["login"]);
        Assert.Equal("sip:v1@gamma.com", (string)ApsRequest("GET", "resources/ul-ph-v1")["ownerSip"]);
        // No licensed user is left on delta.com, so its records are removed while gamma.com gets
        // three.
        Assert.Empty(Records("delta.com"));
        Assert.Equal(3, Records("gamma.com").Length);
    }

    [Fact]
    public void DeleteRemovesTheUserAndTheLastBindingUnbinds()
    {
        Provision("d1", Ev, 130);
        // a deleted service user: the first call is answered 202 (APS calls again), the next one removes the license
        ApsRequest("PUT", "resources/ul-su-d1", new { aps = new { status = "aps:deleted" } });
        // With the service user marked deleted, the first delete only answers 202 and leaves the
        // account enabled.
        Assert.Equal(HttpStatusCode.Accepted, App("DELETE", "/aps/userLicenses/ul-lic-d1").Status);
        Assert.Equal("sip:d1@epsilon.com", (string)Lync("d1")["SipAddress"]);
        // The second delete removes the rule, the SIP address, the tenant, epsilon.com's records
        // and the org's service user link.
        Assert.Equal(HttpStatusCode.OK, App("DELETE", "/aps/userLicenses/ul-lic-d1").Status);
        Assert.Null(Rule("d1"));
        Assert.Null(Lync("d1")["SipAddress"]);
        Assert.Null(Lync("d1")["msRTCSIP-TenantId"]);
        Assert.Empty(Records("epsilon.com"));
        Assert.DoesNotContain("ul-su-d1", ApsRequest("GET", $"resources/{OrgA}/serviceUsers").Select(u => (string)u["aps"]["id"]));

        // APS unprovisions the user's bindings: the POA binding goes with the last one; the license's removal deletes each
        var bindings = ApsRequest("GET", $"resources/?implementing({T}userADBinding/2.0),eq(serviceUserId,ul-su-d1)").Select(b => (string)b["aps"]["id"]).ToArray();
        // d1 has two bindings: the one Provision created and the one the program created.
        Assert.Equal(2, bindings.Length);
        foreach (var id in bindings)
        {
            // The POA binding stays while any APS binding remains, so before each unprovisioning
            // there is exactly one.
            Assert.Single(Bindings("d1"));
            ApsRequest("PUT", "resources/" + id, new { aps = new { status = "aps:unprovisioning" } });
            Assert.Equal(HttpStatusCode.OK, App("DELETE", "/aps/userADBindings/" + id).Status);
            // Tells the binding its license is gone; after the last one, the POA binding and the
            // APS bindings are gone.
            Assert.Equal(HttpStatusCode.OK, App("POST", $"/aps/userADBindings/{id}/onUserLicenseRemoved", new { source = new { id = "ul-lic-d1" } }).Status);
        }
        Assert.Empty(Bindings("d1"));
        Assert.Empty(ApsRequest("GET", $"resources/?implementing({T}userADBinding/2.0),eq(serviceUserId,ul-su-d1)"));
    }
}
