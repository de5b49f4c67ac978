/*
 * Runs ApsControllerService against the APS at ProgramFixture.Aps. Each test builds resources
 * through the shared _aps service, then reads them back by id, relation, filter or subscription.
 * TestStore answers the context's certificate and controller lookups, so only the instance id
 * "instance" resolves to a controller. The "program" collection keeps xUnit from running this
 * class in parallel with the other classes of that collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Elratix.APSCommon.WebApi.ApsApi;
using Elratix.APSCommon.WebApi.Models;
using Newtonsoft.Json;
using Xunit;

[Collection("program")]
public class ApsClientTests
{
    /// <summary>
    /// The smallest resource the tests need: the APS block from APSResource plus one field
    /// serialized as "name", which is what the assertions compare.
    /// </summary>
    public class Item : APSResource
    {
        [JsonProperty("name")]
        public string Name { get; set; }
    }

    /// <summary>
    /// The write methods ignore their input. Get returns tests/instance.pem for whatever id is
    /// asked. GetControllerUri gives the APS address only for "instance", and null for any other
    /// id.
    /// </summary>
    private class TestStore : CertificatesStore
    {
        public override void Set(string name, string pem) { }
        public override void Set(ApsApiContext context, string pem) { }
        public override string Get(string instanceId) { return File.ReadAllText(Path.Combine(ProgramFixture.Root, "tests", "instance.pem")); }
        public override void Remove(string instanceId) { }
        public override Uri GetControllerUri(string instanceId) { return instanceId == "instance" ? new Uri(ProgramFixture.Aps) : null; }
    }

    /// <summary>
    /// A context for instance "instance", so requests reach ProgramFixture.Aps with the pem from
    /// TestStore. xUnit builds a new class object for each test, so each test gets its own service.
    /// </summary>
    private readonly ApsControllerService _aps = new ApsControllerService(new ApsApiContext(new TestStore(), "instance", null, null));

    private Item Create(string type, string name)
    {
        return _aps.Resources.Create(new Item { APS = new APSResourceInfo { Type = type }, Name = name });
    }

    [Fact]
    public void ResourceIsCreatedAndRead()
    {
        var created = Create("http://test/item/1.0", "first");
        Assert.Equal("first", _aps.Resources[created.APS.Id].Get<Item>().Name);

        // An id the APS does not hold surfaces as an ApsException that carries the HTTP status,
        // here 404.
        var e = Assert.Throws<ApsException>(() => _aps.Resources["missing"].Get<Item>());
        Assert.Equal(HttpStatusCode.NotFound, e.Code);
    }

    // a request thread's context: what is posted to it runs once the thread is free, so never while the thread waits
    private class RequestContext : SynchronizationContext
    {
        /// <summary>
        /// Post drops the callback, so any continuation posted to this context is lost. With this
        /// context installed on the Task.Run thread, UpdateStatus can complete only if it does not
        /// resume through the captured context.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state) { }
    }

    [Fact]
    public void StatusAndOperationsCompleteOnTheRequestThread()
    {
        var resource = _aps.Resources[Create("http://test/owner/1.0", "status").APS.Id];
        var updated = Task.Run(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new RequestContext());
            resource.UpdateStatus("aps:ready");
        });
        // If UpdateStatus hangs, Wait returns false after 30 seconds, which fails the test instead
        // of blocking it.
        Assert.True(updated.Wait(TimeSpan.FromSeconds(30)));
        Assert.Equal("aps:ready", resource.Get<Item>().APS.Status);

        // an operation that answers with the resource it made
        var item = Create("http://test/item/1.0", "operand");
        // The operation body names only the item's id. The assertion reads the item back through
        // the owner's "items" relation.
        resource.ExecuteOperation("items", new { aps = new { id = item.APS.Id } });
        Assert.Equal("operand", resource.GetRelation("items").Get<Item>().Name);
    }

    [Fact]
    public void NonTransactionalContextFindsTheControllerOfTheRequest()
    {
        var request = new HttpRequestMessage();
        // TestStore has no controller for this instance id, so the controller URI can only come
        // from the APS-Controller-URI header.
        request.Headers.Add("APS-Instance-ID", "not-stored");
        request.Headers.Add("APS-Controller-URI", ProgramFixture.Aps);
        request.Headers.Add("APS-Transaction-ID", "t-1");
        var context = new ApsApiContext(new TestStore(), request, false);
        // The URI gains a trailing slash, and the non-transactional context drops the
        // APS-Transaction-ID it was given.
        Assert.Equal(new Uri(ProgramFixture.Aps + "/"), context.NonTransactionalContext.ApsControllerUri);
        Assert.Null(context.NonTransactionalContext.TransactionId);
    }

    [Fact]
    public void FilteredListPagesThroughAllResources()
    {
        // Creates 1001 items in parallel with alternating names: indices 0 to 1000 hold 501 even
        // and 500 odd. The 1001 items are one past the 1000-item page of the ranged filter in
        // ApsWebApiTests.
        Task.WaitAll(Enumerable.Range(0, 1001).Select(i => _aps.Resources.CreateAsync(
            new Item { APS = new APSResourceInfo { Type = "http://test/paged/1.0" }, Name = i % 2 == 0 ? "even" : "odd" })).ToArray());

        var even = _aps.GetResources<Item>("http://test/paged/1.0").Filter(new ApsResourceFilter(ApsResourceFilter.ByValue("name", "even"))).List();
        Assert.Equal(501, even.Count());
        Assert.Equal(1001, _aps.GetResources<Item>("http://test/paged/1.0").List().Count());
    }

    [Fact]
    public void RelationIsLinkedListedAndUnlinked()
    {
        var owner = Create("http://test/owner/1.0", "owner");
        var item = Create("http://test/item/1.0", "linked");
        var items = _aps.Resources[owner.APS.Id].GetRelation("items");

        // A relation item that carries only an existing id links that resource, and its name reads
        // back as "linked".
        items.Create(new Item { APS = new APSResourceInfo { Id = item.APS.Id } });
        Assert.Equal("linked", items.Get<Item>().Name);

        items.Unlink(item.APS.Id);
        Assert.Empty(items.List<Item>());
    }

    [Fact]
    public void EventHandlerIsSubscribedListedAndUnsubscribed()
    {
        var owner = Create("http://test/owner/1.0", "watched");
        var resource = _aps.Resources[owner.APS.Id];

        // Subscribes the handler "onChanged" to changes of the resource "source-id". The lookup
        // below filters subscriptions by that handler name.
        resource.Subscribe(new ResourceChangedEvent("source-id", "onChanged"));
        Assert.Equal("source-id", resource.GetSubscriptions<ResourceChangedEvent>(
            new ApsResourceFilter(ApsResourceFilter.ByValue("handler", "onChanged"))).Single().Source.Id);

        // Removal is keyed by handler and source id together; afterwards no subscription of this
        // event type is left.
        resource.UnsubscribeById<ResourceChangedEvent>("onChanged", "source-id");
        Assert.Empty(resource.GetSubscriptions<ResourceChangedEvent>());
    }
}
