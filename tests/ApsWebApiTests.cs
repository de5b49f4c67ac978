/*
 * Tests the WebApi helpers directly, without the program running: filters rendered as RQL
 * condition strings, and ApiControllerBase turning an action's result or exception into an HTTP
 * response. It also covers password masking in logged JSON and the deduplication of long
 * operations. TestController gives the base class a configured request before each action, and
 * Body parses a response's JSON content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using Elratix.APSCommon.WebApi;
using Elratix.APSCommon.WebApi.ApsApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

public class ApsWebApiTests
{
    [Fact]
    public void FiltersRenderRql()
    {
        // Merge keeps the first filter's conditions ahead of the second's. Values are URL-encoded
        // (a space becomes %20, a colon %3A), and a null test renders as eq(field,null()).
        // ByNegativeCondition wraps its condition in not(), and OrderByValue with true gives the
        // descending sort(-number).
        var filter = ApsResourceFilter.Merge(
            new ApsResourceFilter("http://x/type/1.0",
                ApsResourceFilter.ByAnyCondition(
                    ApsResourceFilter.ByValue("serviceUserId", "a b", ApsResourceFilterConditionRelationalOperation.Equal),
                    ApsResourceFilter.ByIsNullValue("serviceUserId")),
                ApsResourceFilter.ByValueIn("aps.status", new[] { "aps:ready", "aps:provisioning" })),
            new ApsResourceFilter(ApsResourceFilter.ByNegativeCondition(
                ApsResourceFilter.ByValue("extension", "5", ApsResourceFilterConditionRelationalOperation.NotEquals)),
                ApsResourceFilter.OrderByValue("number", true)));

        Assert.Equal("implementing(http://x/type/1.0),or(eq(serviceUserId,a%20b),eq(serviceUserId,null())),"
            + "in(aps.status,(aps%3Aready,aps%3Aprovisioning)),not(ne(extension,5)),sort(-number)",
            string.Join(",", filter.Conditions));
        // Contains looks for a condition by its name: the merged filter has no limit until a range
        // is added.
        Assert.False(filter.Contains("limit"));
        Assert.True(new ApsResourceFilter(ApsResourceFilter.ByRange(0, 1)).Contains("limit"));

        var ranged = new ApsResourceRangedFilter(new ApsResourceFilter(ApsResourceFilter.ByValue("a", "1", ApsResourceFilterConditionRelationalOperation.LessThan)));
        // The first GetNext result is discarded. The second gives the source condition plus
        // limit(1000,1000), the page after the first 1000.
        ranged.GetNext();
        Assert.Equal("lt(a,1),limit(1000,1000)", string.Join(",", ranged.GetNext().Conditions));
    }

    private class TestController : ApiControllerBase
    {
        public HttpResponseMessage Run(Func<ControllerActionResult> action)
        {
            // The request gets an HttpConfiguration, which Web API needs before it can create
            // responses for that request. Each Run uses a fresh request.
            Request = new HttpRequestMessage();
            Request.SetConfiguration(new HttpConfiguration());
            return ExecuteControllerAction("Run", action);
        }
    }

    private static JObject Body(HttpResponseMessage response)
    {
        // Reads the whole content synchronously and parses it as a JSON object, so it fails on a
        // response without content.
        return JObject.Parse(response.Content.ReadAsStringAsync().Result);
    }

    [Fact]
    public void ActionResultBecomesResponse()
    {
        var response = new TestController().Run(() => new ControllerActionResult
        {
            Code = HttpStatusCode.Accepted,
            ResponseContent = new { name = "x" },
            ResponseHeaders = new Dictionary<string, string> { { "APS-Retry-Timeout", "15" } }
        });

        Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
        Assert.Equal("x", (string)Body(response)["name"]);
        Assert.Equal("15", response.Headers.GetValues("APS-Retry-Timeout").Single());
        // With no ResponseContent set, the response has no content at all rather than an empty
        // JSON body.
        Assert.Null(new TestController().Run(() => new ControllerActionResult { Code = HttpStatusCode.OK }).Content);
    }

    [Fact]
    public void ErrorsBecomeErrorResponses()
    {
        // An ApsException keeps its status code and puts its text under "message".
        var notFound = new TestController().Run(() => { throw new ApsException(HttpStatusCode.NotFound, "gone"); });
        Assert.Equal(HttpStatusCode.NotFound, notFound.StatusCode);
        Assert.Equal("gone", (string)Body(notFound)["message"]);

        var parametrized = new TestController().Run(() =>
        {
            // Each __key__ placeholder is filled from the dictionary: "__name__" with B1 gives
            // "Block B1 is full". The template and the values also come back unchanged, and the
            // status is 500.
            throw new ParametrizedException("Block __name__ is full", new Dictionary<string, string> { { "name", "B1" } });
        });
        var body = Body(parametrized);
        Assert.Equal(HttpStatusCode.InternalServerError, parametrized.StatusCode);
        Assert.Equal("Block B1 is full", (string)body["message"]);
        Assert.Equal("Block __name__ is full", (string)body["parametrizedMessage"]);
        Assert.Equal("B1", (string)body["msgParams"]["name"]);
    }

    [Fact]
    public void PasswordsAreCutFromLoggedObjects()
    {
        // The masked value holds an escaped quote and a comma, yet all of it becomes ******, so
        // masking does not stop at either character.
        var logged = LogHelper.SerializeObject(new { login = "admin", lyncSystemAdministratorPassword = "se\"cret, tail" }, new JsonSerializerSettings());
        Assert.Equal("{\"login\":\"admin\",\"lyncSystemAdministratorPassword\":\"******\"}", logged);
    }

    [Fact]
    public void OperationScheduledWhilePendingIsStartedOnce()
    {
        var pending = new TaskCompletionSource<int>();
        var started = 0;
        // pending keeps the operation unfinished, and started counts how often the helper calls
        // it.
        Func<Task<int>> operation = () => { started++; return pending.Task; };
        LongTimeOperationHelper<int>.ScheduleOperation("resource-1", "provision", operation);
        // This call uses the same resource id and operation name while the first run is still
        // pending, so the operation is not called again.
        LongTimeOperationHelper<int>.ScheduleOperation("resource-1", "provision", operation);
        Assert.Equal(1, started);

        pending.SetResult(5);
        // Once pending completes with 5, waiting on the same key returns that result rather than
        // the -1 fallback.
        Assert.Equal(5, LongTimeOperationHelper<int>.WaitOperationResult("resource-1", "provision", operation, TimeSpan.FromSeconds(10), () => -1));
    }
}
