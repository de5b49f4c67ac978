/*
 * Runs the phone-number endpoints of one application instance from start to finish. Seed runs once
 * through a Lazy that the constructor forces. It registers a package and installs the instance
 * with its certificates. It then declares the types and their relations and creates two providers,
 * two block types, an account, a subscription, an organization, a user profile and a voice
 * greeting. App sends requests to the instance's /aps routes and Yyy posts the YYY callbacks;
 * ApsRequest and YyyState read the results back. Tests share the seeded data, so they draw numbers
 * from Fresh and give blocks fresh names, which keeps them from colliding.
 */
using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static ProgramFixture;

/// <summary>
/// The phone-number jobs as the APS controller and the YYY provider call them: numbers, blocks, block types,
/// providers and the YYY callbacks, read back in the APS and YYY stand-ins' state.
/// </summary>
[Collection("program")]
public class PhoneNumberJobTests
{
    /// <summary>
    /// T is the type namespace that Create and the relation table put before short type names; App
    /// sends Instance with every request so the endpoint knows which instance is called.
    /// </summary>
    private const string Instance = "5b0f6d2e-7c1a-4e39-9a57-0d3c8e4f1a20", T = "http://www.elratix.com/LyncHPv2/";
    /// <summary>
    /// The subscription id given to the pn-sub resource and passed in YYY calls; tests compare the
    /// ids recorded in the YYY state with it.
    /// </summary>
    private const int PaSubscription = 41001;
    /// <summary>
    /// xUnit creates a new class instance for every test, and the Lazy keeps seeding to once per
    /// run.
    /// </summary>
    private static readonly Lazy<bool> Seeded = new Lazy<bool>(Seed);
    private static int _counter;

    public PhoneNumberJobTests()
    {
        // Seed returns true, so this assertion both forces seeding and fails the test if seeding
        // did not finish.
        Assert.True(Seeded.Value);
    }

    /// <summary>
    /// A null body sends no content; any other body is serialized to JSON.
    /// </summary>
    private static ProgramFixture.Response App(string method, string path, object body = null) => ProgramFixture.Send(method, path, body == null ? null : JsonConvert.SerializeObject(body), Instance);

    private static ProgramFixture.Response Yyy(string path, object body) => ProgramFixture.Send("POST", path, JsonConvert.SerializeObject(body));

    private static JObject YyyState() => JObject.Parse(ProgramFixture.Send("GET", ProgramFixture.Yyy + "/state").Body);

    /// <summary>
    /// Arguments are taken in pairs of regex and replacement: Formats("a", "b", "c", "d") gives f0
    /// (a → b) and f1 (c → d). A trailing odd argument is dropped, and Formats() gives an empty
    /// list.
    /// </summary>
    private static object Formats(params string[] f) => Enumerable.Range(0, f.Length / 2).Select(i => new { name = "f" + i, regex = f[2 * i], pattern = f[2 * i + 1] });

    private static JToken Create(string id, string type, object fields)
    {
        var o = JObject.FromObject(fields);
        // A type that does not start with "http" gets T put in front, so "phoneNumber/1.0" becomes
        // T + "phoneNumber/1.0", while full pa type URIs pass through unchanged.
        o["aps"] = JObject.FromObject(new { id, type = type.StartsWith("http") ? type : T + type });
        return ApsRequest("POST", "resources/", o);
    }

    private static bool Seed()
    {
        ApsRequest("PUT", "packages/pn-pkg", new { name = "LyncHPv2", version = "4.7", release = "250" });
        var pem = System.IO.File.ReadAllText(System.IO.Path.Combine(ProgramFixture.Root, "tests", "instance.pem"));
        var li = Create("pn-li", "lyncIntegration/1.10", new
        {
            poolFqdn = "pool01.hosting.local", preferredDomainController = "dc01.hosting.local", lyncSystemAdministratorUserName = "lyncadmin",
            lyncSystemAdministratorPassword = "secret", xmlRpcUrl = ProgramFixture.Poa + "/RPC2", baseMeetDomain = "meet.hoster.com",
            enableExtensionsConfiguration = true, defaultInitialExtension = 100, validExtensionRanges = new[] { new { start = 100, end = 199 } }
        });
        // The certificates and package are added to the returned copy only, so the stored resource
        // lacks them and the install request below carries them.
        li["aps"]["x509"] = JObject.FromObject(new { self = pem, controller = pem });
        li["aps"]["package"] = JObject.FromObject(new { id = "pn-pkg" });
        // the install stores the instance's certificates first; the YYY calls find the instance through them
        App("POST", "/aps/lyncIntegration", li);

        // Each relation is written "name:type", and a trailing * marks a collection; for example
        // "phoneNumbers*:phoneNumber/1.0" becomes phoneNumbers → { type = T + "phoneNumber/1.0",
        // collection = true }.
        foreach (var t in new[]
        {
            new { id = T + "phoneNumber/1.0", r = "block:phoneNumberBlock/1.1,userLicense:userLicense/1.5,voiceGreeting:voiceGreeting/1.2" },
            new { id = T + "phoneNumberBlock/1.1", r = "phoneNumbers*:phoneNumber/1.0,blockType:phoneNumberBlockType/1.0,organization:organization/1.8" },
            new { id = T + "phoneNumberBlockType/1.0", r = "blocks*:phoneNumberBlock/1.1,provider:phoneNumberProvider/1.3" },
            new { id = T + "phoneNumberProvider/1.3", r = "blockTypes*:phoneNumberBlockType/1.0" },
            new { id = T + "userLicense/1.5", r = "phoneNumber:phoneNumber/1.0" },
        })
        {
            ApsRequest("POST", "types/", new
            {
                t.id,
                relations = t.r.Split(',').Select(p => p.Split(':')).ToDictionary(p => p[0].TrimEnd('*'), p => new { type = T + p[1], collection = p[0].EndsWith("*") })
            });
        }
        // The pa subscription type is declared to implement the core subscription type, which the
        // pn-sub resource below is created as.
        ApsRequest("POST", "types/", new { id = "http://elratix.com/aps/types/pa/subscription/1.0", implements = new[] { "http://aps-standard.org/types/core/subscription/1.0" } });

        // provider A: the default formats (AU, London, others); provider B: E.164 numbers shown as they are
        Create("pn-prov-a", "phoneNumberProvider/1.3", new
        {
            name = "A",
            normalizationPhoneNumberFormats = Formats(@"^0([1-9]\d{8})$", "61$1", @"^[+]?(\d{3,15})$", "$1"),
            displayPhoneNumberFormats = Formats(@"^61(\d)(\d{4})(\d{4})$", "0$1 $2 $3", @"^4420(\d{4})(\d{4})$", "44 20 $1 $2", @"^(\d)(\d{3})(\d{6,11})$", "$1 $2 $3"),
            systemPhoneNumberFormats = Formats(@"^61(\d)(\d{8})$", "61#$1#$2", @"^4420(\d{8})$", "44#20#$1", @"^(\d)(\d{3})(\d{6,11})$", "$1#$2#$3")
        });
        // Provider B has no display formats, so a number is displayed as it is stored. Its single
        // system format splits a number into its first digit, the next three digits and the rest,
        // which needs at least ten digits.
        Create("pn-prov-b", "phoneNumberProvider/1.3", new
        {
            name = "B",
            normalizationPhoneNumberFormats = Formats(@"^[+]?(\d{3,15})$", "$1"),
            displayPhoneNumberFormats = Formats(),
            systemPhoneNumberFormats = Formats(@"^(\d)(\d{3})(\d{6,11})$", "$1#$2#$3")
        });
        // The Small type declares 3 numbers, but the YYY block size set below for PN-SMALL is 2,
        // and the blocks provisioned later get size 2.
        Create("pn-bt-small", "phoneNumberBlockType/1.0", new { name = "Small", blockType = "PN-SMALL", blockSize = 3, provider = Link("pn-prov-a") });
        Create("pn-bt-big", "phoneNumberBlockType/1.0", new { name = "Big", blockType = "PN-BIG", blockSize = 10, provider = Link("pn-prov-b") });
        // Sets the size that YYY reports for PN-SMALL blocks; PN-BIG has no entry here, and its
        // blocks keep the type's size of 10.
        ProgramFixture.Send("PUT", ProgramFixture.Yyy + "/blockSizes", "{\"PN-SMALL\":2}");

        Create("pn-acc", "http://elratix.com/aps/types/pa/account/1.0", new { companyName = "Customer" });
        Create("pn-sub", "http://elratix.com/aps/types/pa/subscription/1.0", new { subscriptionId = PaSubscription, account = Link("pn-acc") });
        // An initial extension of 100 matches the instance's default and the start of its 100–199
        // range; one test clears it for a while and then restores it.
        Create("pn-org", "organization/1.8", new { subscription = Link("pn-sub"), lyncIntegration = Link("pn-li"), initialExtension = 100 });
        Create("pn-profile", "userProfile/1.0", new { name = "PN EV", sku = "6SH-00002" });
        Create("pn-vg", "voiceGreeting/1.2", new { name = "Sales", workflow = new { primaryUri = "sip:sales@pn.com" }, organization = Link("pn-org") });
        return true;
    }

    // numbers not used before in this run: the prefix and a counter, to the given length
    private static string[] Fresh(string prefix, int count, int length = 12) => Enumerable.Range(0, count).Select(i => prefix + (++_counter + 5000).ToString().PadLeft(length - prefix.Length, '0')).ToArray();

    // provisions a block as APS does: the resource is created in the organization, then the endpoint is called
    private static string ProvisionBlock(string blockType, string id = null)
    {
        // A given id means the block resource already exists; without one, a resource in
        // provisioning status is created under pn-org's blocks.
        id = id ?? (string)ApsRequest("POST", "resources/pn-org/blocks", new
        {
            aps = new { type = T + "phoneNumberBlock/1.1", status = "aps:provisioning" },
            name = "Block " + Guid.NewGuid(), subscriptionId = "pn-sub", accountId = "pn-acc",
            blockType = Link(blockType), organization = Link("pn-org")
        })["aps"]["id"];
        // The endpoint gets the stored resource as APS would send it, and answers with the block
        // as it should be stored.
        var response = App("POST", "/aps/phoneNumberBlocks", ApsRequest("GET", "resources/" + id));
        Assert.Equal(HttpStatusCode.OK, response.Status);
        var block = JObject.Parse(response.Body);
        // Replacing aps with only a status marks the block ready; the endpoint's version is then
        // written back, just as APS stores a finished provisioning.
        block["aps"] = JObject.FromObject(new { status = "aps:ready" });
        ApsRequest("PUT", "resources/" + id, block);
        return id;
    }

    /// <summary>
    /// Sorted by ascending number, so index 0 is the smallest number in the block.
    /// </summary>
    private static JToken[] Numbers(string block) => ApsRequest("GET", "resources/" + block + "/phoneNumbers/?sort(+number)").ToArray();

    private static string AddNumbers(string block, params string[] numbers)
    {
        // Returns the first number so that callers adding a single number can use it directly.
        Assert.Equal(HttpStatusCode.OK, Yyy("/numbers/list", new { blockId = block, numbers }).Status);
        return numbers[0];
    }

    private static void AssertFails(ProgramFixture.Response response, HttpStatusCode code, string message)
    {
        Assert.Contains(message, response.Body);
        Assert.Equal(code, response.Status);
    }

    [Fact]
    public void PhoneNumbersAreOwnedByLicensesAndGreetings()
    {
        var block = ProvisionBlock("pn-bt-big");
        var numbers = Fresh("4420", 2);
        AddNumbers(block, numbers);
        var ids = Numbers(block).Select(n => (string)n["aps"]["id"]).ToArray();
        // Joins the three owner fields with "|", so a number without an owner reads "||".
        Func<string, string> owner = id => string.Join("|", new[] { "assignedTo", "ownerSip", "ownerType" }.Select(f => (string)ApsRequest("GET", "resources/" + id)[f]));

        // A number cannot be created through the endpoint directly; it has to come from the YYY
        // callbacks.
        AssertFails(App("POST", "/aps/phoneNumbers", new { number = Fresh("4420", 1)[0] }), HttpStatusCode.Forbidden, "Only application can create phone numbers");
        Assert.Equal(HttpStatusCode.OK, App("PUT", "/aps/phoneNumbers/" + ids[0], ApsRequest("GET", "resources/" + ids[0])).Status);
        Assert.Equal(HttpStatusCode.OK, App("DELETE", "/aps/phoneNumbers/" + ids[1]).Status);

        var license = Create("pn-lic-" + ids[0], "userLicense/1.5", new { login = "one@pn.com", displayName = "User One", lyncUserProfileId = "pn-profile", organization = Link("pn-org") });
        // Each link is made in APS first and then reported to the endpoint, in the same order as
        // APS.
        foreach (var (id, relation, linked) in new[] { (ids[0], "userLicense", license), (ids[1], "voiceGreeting", ApsRequest("GET", "resources/pn-vg")) })
        {
            ApsRequest("POST", "resources/" + id + "/" + relation, Link((string)linked["aps"]["id"]));
            Assert.Equal(HttpStatusCode.OK, App("POST", "/aps/phoneNumbers/" + id + "/" + relation, linked).Status);
        }
        Assert.Equal("User One|sip:one@pn.com|license", owner(ids[0]));
        Assert.Equal("Sales|sip:sales@pn.com|greeting", owner(ids[1]));
        // Only the number owned by a license gets a YYY assignment with the profile and
        // subscription; the number owned by the greeting gets none.
        var assigned = YyyState()["assignments"];
        Assert.Equal("PN EV", (string)assigned[numbers[0]]["profileName"]);
        Assert.Equal(PaSubscription, (int)assigned[numbers[0]]["subscriptionId"]);
        Assert.Null(assigned[numbers[1]]);

        // Unlinking again goes to APS first and then to the endpoint; afterwards both numbers are
        // without an owner and the YYY assignment is gone.
        ApsRequest("DELETE", "resources/" + ids[0] + "/userLicense/" + license["aps"]["id"]);
        Assert.Equal(HttpStatusCode.OK, App("DELETE", "/aps/phoneNumbers/" + ids[0] + "/userLicense/" + license["aps"]["id"]).Status);
        Assert.Equal(HttpStatusCode.OK, App("DELETE", "/aps/phoneNumbers/" + ids[1] + "/voiceGreeting/pn-vg").Status);
        Assert.All(ids, id => Assert.Equal("||", owner(id)));
        Assert.Null(YyyState()["assignments"][numbers[0]]);
    }

    [Fact]
    public void BlocksAreRequestedCountedLimitedAndReleased()
    {
        var small = ProvisionBlock("pn-bt-small");
        var big = ProvisionBlock("pn-bt-big");
        // Small is 2, not the type's 3, because the size YYY reports for PN-SMALL replaces it; Big
        // keeps the 10 from its type.
        Assert.Equal(2, (int)ApsRequest("GET", "resources/" + small)["size"]);
        Assert.Equal(10, (int)ApsRequest("GET", "resources/" + big)["size"]);
        var requested = YyyState()["blocks"];
        Assert.Equal("PN-SMALL", (string)requested[small]["blockType"]);
        Assert.Equal(PaSubscription, (int)requested[big]["subscriptionId"]);

        // Giving Big the name of Small is refused with "duplicated names"; a fresh name is then
        // accepted.
        var renamed = (JObject)ApsRequest("GET", "resources/" + big);
        renamed["name"] = ApsRequest("GET", "resources/" + small)["name"];
        AssertFails(App("PUT", "/aps/phoneNumberBlocks/" + big, renamed), HttpStatusCode.InternalServerError, "duplicated names");
        renamed["name"] = "Block " + Guid.NewGuid();
        Assert.Equal(HttpStatusCode.OK, App("PUT", "/aps/phoneNumberBlocks/" + big, renamed).Status);

        AddNumbers(small, Fresh("4420", 2));
        Assert.Equal("2", App("GET", "/aps/phoneNumberBlocks/" + small + "/numbersCount").Body);
        // Posting a number that is already in the block is accepted, but a third number in a block
        // of size 2 is refused as too big.
        Assert.Equal(HttpStatusCode.OK, App("POST", "/aps/phoneNumberBlocks/" + small + "/phoneNumbers", Numbers(small)[0]).Status);
        AssertFails(App("POST", "/aps/phoneNumberBlocks/" + small + "/phoneNumbers", new { number = Fresh("4420", 1)[0] }), HttpStatusCode.InternalServerError, "too big");

        // Deleting a block marks it as released in the YYY state.
        Assert.Equal(HttpStatusCode.OK, App("DELETE", "/aps/phoneNumberBlocks/" + big).Status);
        Assert.True((bool)YyyState()["blocks"][big]["released"]);
    }

    [Fact]
    public void BlockTypeOperationsAnswerAsWritten()
    {
        // GET on a block type answers 501, while the other block-type operations answer 200
        // without checking anything.
        Assert.Equal(HttpStatusCode.NotImplemented, App("GET", "/aps/phoneNumberBlockTypes/pn-bt-big").Status);
        var blockType = ApsRequest("GET", "resources/pn-bt-big");
        Assert.All(new[] { App("POST", "/aps/phoneNumberBlockTypes", blockType), App("PUT", "/aps/phoneNumberBlockTypes/pn-bt-big", blockType),
            App("POST", "/aps/phoneNumberBlockTypes/pn-bt-big/blocks", Link("b")), App("DELETE", "/aps/phoneNumberBlockTypes/pn-bt-big/blocks/b"),
            App("DELETE", "/aps/phoneNumberBlockTypes/pn-bt-big") }, r => Assert.Equal(HttpStatusCode.OK, r.Status));
    }

    [Fact]
    public void ProvidersListBlocksAndNumbersAndOwnTheirNumbers()
    {
        var provider = ApsRequest("GET", "resources/pn-prov-b");
        Assert.All(new[] { App("POST", "/aps/phoneNumberProviders", provider), App("PUT", "/aps/phoneNumberProviders/pn-prov-b", provider),
            App("POST", "/aps/phoneNumberProviders/pn-prov-b/blockTypes", Link("t")), App("DELETE", "/aps/phoneNumberProviders/pn-prov-b/blockTypes/t"),
            App("DELETE", "/aps/phoneNumberProviders/pn-prov-b") }, r => Assert.Equal(HttpStatusCode.OK, r.Status));

        var small = ProvisionBlock("pn-bt-small");
        var big = ProvisionBlock("pn-bt-big");
        // a block as the YYY provider creates it (no accountId), of a subscription with no other block, being deleted
        var leaving = (string)ApsRequest("POST", "resources/pn-org/blocks", new
        {
            aps = new { type = T + "phoneNumberBlock/1.1", status = "aps:unprovisioning" },
            name = "Block " + Guid.NewGuid(), subscriptionId = "pn-sub-" + Guid.NewGuid(), paSubscriptionId = PaSubscription, blockType = Link("pn-bt-small")
        })["aps"]["id"];
        // Provider A's list holds Small (its type belongs to A) together with the subscription and
        // account. It also holds the block being deleted, whose company name is null because it
        // has no accountId. Big belongs to B, so it is not listed.
        var blocks = JArray.Parse(App("GET", "/aps/phoneNumberProviders/pn-prov-a/providerBlocks").Body);
        var listed = blocks.Single(b => (string)b["aps"]["id"] == small);
        Assert.Equal(PaSubscription, (int)listed["subscription"]["subscriptionId"]);
        Assert.Equal("Customer", (string)listed["subscription"]["accountInfo"]["companyName"]);
        Assert.Null((string)blocks.Single(b => (string)b["aps"]["id"] == leaving)["subscription"]["accountInfo"]["companyName"]);
        Assert.DoesNotContain(big, blocks.ToString());

        var range = Fresh("4420", 3);
        // Fresh returns consecutive counter values, so from range[0] to range[2] covers exactly
        // the three numbers; with _counter at 10 they are 442000005011, 442000005012 and
        // 442000005013.
        Assert.Equal(HttpStatusCode.OK, App("POST", "/aps/phoneNumberProviders/pn-prov-b/addNumbersRangeToBlock", new { blockId = big, fromNumber = range[0], toNumber = range[2] }).Status);
        var numbers = JArray.Parse(App("GET", "/aps/phoneNumberProviders/pn-prov-b/blockNumbers?blockId=" + big).Body);
        Assert.Equal(range, numbers.Select(n => (string)n["number"]).OrderBy(n => n));

        var id = (string)numbers[0]["aps"]["id"];
        // Deleting through a provider that does not own the number's block is refused with 403;
        // through the right provider it succeeds, which leaves 2 of the 3 numbers.
        AssertFails(App("DELETE", "/aps/phoneNumberProviders/pn-prov-a/providerNumbers/" + id), HttpStatusCode.Forbidden, "does not belong to the specified provider");
        Assert.Equal(HttpStatusCode.OK, App("DELETE", "/aps/phoneNumberProviders/pn-prov-b/providerNumbers/" + id).Status);
        Assert.Equal(2, Numbers(big).Length);
    }

    [Fact]
    public void YyyAddsNumbersByRangeAndList()
    {
        var block = ProvisionBlock("pn-bt-big");
        var range = Fresh("4420", 3);
        // The range and list callbacks both add to the same block, and every added number must end
        // up in it, linked back to that block.
        Assert.Equal(HttpStatusCode.OK, Yyy("/numbers/range", new { blockId = block, fromNumber = range[0], toNumber = range[2] }).Status);
        var list = Fresh("+1555", 2);
        AddNumbers(block, list);

        Assert.Equal(range.Concat(list).OrderBy(n => n), Numbers(block).Select(n => (string)n["number"]).OrderBy(n => n));
        Assert.All(Numbers(block), n => Assert.Equal(block, (string)n["block"]["aps"]["id"]));
    }

    [Fact]
    public void YyyProvisionsBlocksUsersAndLicensesWithNumbers()
    {
        // YYY asks for a block by its type code; the reply gives the new block id, whose resource
        // must be linked to pn-bt-big and listed among pn-org's blocks.
        var created = Yyy("/provisioning/block", new { blockName = "Block " + Guid.NewGuid(), blockType = "PN-BIG", subscriptionId = PaSubscription });
        var block = (string)JObject.Parse(created.Body)["blockId"];
        Assert.Equal("pn-bt-big", (string)ApsRequest("GET", "resources/" + block)["blockType"]["aps"]["id"]);
        Assert.Contains(ApsRequest("GET", "resources/pn-org/blocks/?"), b => (string)b["aps"]["id"] == block);
        // Passing the YYY-created id runs only the endpoint part of provisioning, which records
        // the block in the YYY state.
        ProvisionBlock("pn-bt-big", block);
        Assert.Equal(PaSubscription, (int)YyyState()["blocks"][block]["subscriptionId"]);
        var numbers = Fresh("4420", 4);
        AddNumbers(block, numbers);

        // Creates a user through YYY and then a license; withNumber sets assignPhoneNumber, which
        // takes the next free number from the block.
        Func<bool, JToken> license = withNumber =>
        {
            var login = Guid.NewGuid() + "@pn.com";
            var user = (string)JObject.Parse(Yyy("/provisioning/user", new { login, password = "p", displayName = login, subscriptionId = PaSubscription }).Body)["userId"];
            Assert.Equal(login, (string)ApsRequest("GET", "resources/" + user)["login"]);
            var response = Yyy("/provisioning/license", new { userId = user, profileName = "PN EV", subscriptionId = PaSubscription, assignPhoneNumber = withNumber, blockId = block });
            return ApsRequest("GET", "resources/" + JObject.Parse(response.Body)["licenseId"]);
        };
        // APS links the number to the license, and tells the endpoint
        Func<JToken, string> own = l =>
        {
            var phone = (string)l["phoneNumber"]["aps"]["id"];
            Assert.Equal(HttpStatusCode.OK, App("POST", "/aps/phoneNumbers/" + phone + "/userLicense", l).Status);
            return (string)ApsRequest("GET", "resources/" + phone)["number"];
        };
        // The licenses take the block's numbers in order, the smallest first.
        var first = license(true);
        Assert.Equal("aps:ready", (string)first["aps"]["status"]);
        Assert.Equal(numbers[0], own(first));

        var second = license(false);
        // A license made without a number also has no extension.
        Assert.Null(second["extension"]);
        Assert.Equal(HttpStatusCode.OK, Yyy("/provisioning/assign-number", new { licenseId = second["aps"]["id"], blockId = block, subscriptionId = PaSubscription }).Status);
        second = ApsRequest("GET", "resources/" + second["aps"]["id"]);
        Assert.Equal(numbers[1], own(second));

        var third = license(true);
        Assert.Equal(numbers[2], own(third));
        Assert.All(numbers.Take(3), n => Assert.Equal("PN EV", (string)YyyState()["assignments"][n]["profileName"]));
        // Extensions go up by one per license: second and third are first + 1 and first + 2.
        Assert.Equal(new[] { 1, 2 }, new[] { second, third }.Select(l => (int)l["extension"] - (int)first["extension"]));

        // an organization without an initial extension goes on after its largest extension
        ApsRequest("PUT", "resources/pn-org", new { initialExtension = (int?)null });
        // The finally block restores initialExtension 100 so that later tests see the seeded
        // organization.
        try
        {
            var fourth = license(true);
            Assert.Equal(numbers[3], own(fourth));
            // With no initial extension, the fourth license follows the largest extension in use,
            // first + 3.
            Assert.Equal(3, (int)fourth["extension"] - (int)first["extension"]);
        }
        finally
        {
            ApsRequest("PUT", "resources/pn-org", new { initialExtension = 100 });
        }
    }

    [Fact]
    public void YyyCallsFindTheirInstanceAmongSeveral()
    {
        // an instance whose controller does not answer: its install stops once its certificates are stored
        var unreachable = Guid.NewGuid().ToString();
        var pem = System.IO.File.ReadAllText(System.IO.Path.Combine(ProgramFixture.Root, "tests", "instance.pem"));
        // This second instance is installed with its own id and a controller address at port Base
        // + 9, which does not answer.
        ProgramFixture.Send("POST", "/aps/lyncIntegration", JsonConvert.SerializeObject(new
        {
            aps = new { id = unreachable, type = T + "lyncIntegration/1.10", x509 = new { self = pem, controller = pem }, package = new { id = "pn-pkg" } },
            validExtensionRanges = new object[0]
        }), unreachable, "http://127.0.0.1:" + (ProgramFixture.Base + 9) + "/");
        try
        {
            var block = ProvisionBlock("pn-bt-big");
            AddNumbers(block, Fresh("4420", 1));
            Assert.Single(Numbers(block));
            // A block id that no instance knows, and a subscription with no instance
            // (PaSubscription + 1), both end in "Cannot find application instance".
            AssertFails(Yyy("/numbers/list", new { blockId = Guid.NewGuid().ToString(), numbers = Fresh("4420", 1) }), HttpStatusCode.InternalServerError, "Cannot find application instance");
            AssertFails(Yyy("/provisioning/user", new { login = "none@pn.com", password = "p", displayName = "d", subscriptionId = PaSubscription + 1 }),
                HttpStatusCode.InternalServerError, "Cannot find application instance");
        }
        finally
        {
            // Removes the extra instance even when an assertion above fails.
            ProgramFixture.Send("DELETE", "/aps/lyncIntegration/" + unreachable, null, unreachable);
        }
    }

    [Fact]
    public void NumbersAreValidatedAndFormattedByTheirProvider()
    {
        var a = ProvisionBlock("pn-bt-small");
        var b = ProvisionBlock("pn-bt-big");
        // Fresh with a length of 11 gives, for example, au = 61200005020.
        var au = AddNumbers(a, Fresh("612", 1, 11));
        var national = AddNumbers(a, Fresh("02", 1, 10));
        var london = AddNumbers(b, Fresh("4420", 1));
        Func<string, string, string[]> formatted = (block, n) => new[] { "displayNumber", "systemNumber" }.Select(f => (string)Numbers(block).Single(x => (string)x["number"] == n)[f]).ToArray();

        // Tracing au = 61200005020 through provider A's formats: the display format
        // ^61(\d)(\d{4})(\d{4})$ gives "02 0000 5020", and the system format ^61(\d)(\d{8})$ gives
        // "61#2#00005020".
        Assert.Equal(new[] { "02 " + au.Substring(3, 4) + " " + au.Substring(7), "61#2#" + au.Substring(3) }, formatted(a, au));
        Assert.Equal(new[] { "0 200 " + national.Substring(4), "0#200#" + national.Substring(4) }, formatted(a, national));
        // Provider B has no display format, so the display equals the number. Its system format
        // turns 442000005022 into "4#420#00005022".
        Assert.Equal(new[] { london, "4#420#" + london.Substring(4) }, formatted(b, london));

        // "12ab" contains letters and fails the format check. "12345" matches B's normalization
        // pattern of 3 to 15 digits but is too short for its system format, which needs at least
        // ten digits.
        AssertFails(Yyy("/numbers/list", new { blockId = b, numbers = new[] { "12ab" } }), HttpStatusCode.InternalServerError, "invalid format");
        AssertFails(Yyy("/numbers/list", new { blockId = b, numbers = new[] { "12345" } }), HttpStatusCode.InternalServerError, "Invalid number format: 12345");
        // Neither refused number was added, so the block still holds only the London number.
        Assert.Single(Numbers(b));
    }

    [Fact]
    public void DuplicatesAndBlocksOverTheirSizeAreRefused()
    {
        var small = ProvisionBlock("pn-bt-small");
        var big = ProvisionBlock("pn-bt-big");
        var numbers = Fresh("4420", 4);
        AddNumbers(small, numbers[0]);

        // A number already in Small cannot go into Big, and a number listed twice in one request
        // is refused with 400. A range of two numbers into Small, which holds one of its 2 places,
        // is refused as too big.
        AssertFails(Yyy("/numbers/list", new { blockId = big, numbers = new[] { numbers[0] } }), HttpStatusCode.InternalServerError, "already assigned");
        AssertFails(Yyy("/numbers/list", new { blockId = big, numbers = new[] { numbers[1], numbers[1] } }), HttpStatusCode.BadRequest, "listed twice");
        AssertFails(Yyy("/numbers/range", new { blockId = small, fromNumber = numbers[1], toNumber = numbers[2] }), HttpStatusCode.InternalServerError, "too big");
        // None of the refused requests added anything, so adding a single second number to Small
        // still succeeds.
        Assert.Single(Numbers(small));
        Assert.Empty(Numbers(big));

        AddNumbers(small, numbers[1]);
        Assert.Equal(2, Numbers(small).Length);
    }

    [Fact]
    public void YyyRequestsWithMissingFieldsAreRefused()
    {
        var block = ProvisionBlock("pn-bt-big");
        // Every YYY route answers 400 with its own message for a blank or empty required field; a
        // block id of a single space counts as blank, and an unknown block type code is refused
        // the same way.
        foreach (var (path, body, message) in new (string, object, string)[]
        {
            ("/numbers/range", new { blockId = block, fromNumber = "", toNumber = "442070000001" }, "From number isn't specified"),
            ("/numbers/list", new { blockId = " ", numbers = new[] { "442070000001" } }, "Block ID isn't specified"),
            ("/numbers/list", new { blockId = block, numbers = new string[0] }, "Numbers list isn't specified"),
            ("/provisioning/block", new { blockName = "", blockType = "PN-BIG", subscriptionId = PaSubscription }, "Name of the block isn't specified"),
            ("/provisioning/block", new { blockName = "X", blockType = "PN-NONE", subscriptionId = PaSubscription }, "Can't find block type 'PN-NONE'"),
            ("/provisioning/user", new { login = "", password = "p", displayName = "d", subscriptionId = PaSubscription }, "Login isn't specified"),
            ("/provisioning/license", new { userId = "", profileName = "PN EV", subscriptionId = PaSubscription }, "Id of the user isn't specified"),
            ("/provisioning/assign-number", new { licenseId = "", subscriptionId = PaSubscription }, "Id of the license isn't specified"),
        })
        {
            AssertFails(Yyy(path, body), HttpStatusCode.BadRequest, message);
        }

        // a number that a call group owns is not given to a license
        var number = AddNumbers(block, Fresh("4420", 1));
        // The number is linked to the Sales greeting first in APS and then at the endpoint, so it
        // has an owner before the license asks for it.
        var id = (string)Numbers(block).Single(n => (string)n["number"] == number)["aps"]["id"];
        ApsRequest("POST", "resources/" + id + "/voiceGreeting", Link("pn-vg"));
        App("POST", "/aps/phoneNumbers/" + id + "/voiceGreeting", ApsRequest("GET", "resources/pn-vg"));
        var user = JObject.Parse(Yyy("/provisioning/user", new { login = "vg@pn.com", password = "p", displayName = "d", subscriptionId = PaSubscription }).Body)["userId"];
        // Asking for that number on a license is refused with 400, and the message names the
        // greeting that owns it.
        AssertFails(Yyy("/provisioning/license", new { userId = user, profileName = "PN EV", subscriptionId = PaSubscription, assignPhoneNumber = true, phoneNumber = number }),
            HttpStatusCode.BadRequest, "is already used by greeting 'Sales'");
    }
}
