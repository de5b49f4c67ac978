// Stand-in for the APS controller's REST API (/aps/2/...): resources with their links, RQL lists, application
// services, event subscriptions, packages and type schemas, all in memory and seeded through the same API.
// A type schema (POST /aps/2/types/ {"id","implements":[..],"relations":{"name":{"type","collection"}}}) gives the
// types a type implements, which relations are collections and the back relation set on the other end of a link.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

static class ApsHost
{
    const string R = "/aps/2/resources/";
    static readonly object Lock = new();
    static readonly Dictionary<string, JsonObject> Res = new(), Types = new(), Packages = new();
    static readonly Dictionary<(string, string), List<string>> Cols = new(); // (id, relation) -> ids of a collection
    static readonly Dictionary<string, string> Services = new(); // id -> application service it was created in
    static readonly Dictionary<string, List<JsonNode>> Subs = new(); // id -> its event subscriptions

    class Fail(int code, string message) : Exception(message) { public readonly int Code = code; }

    record Term(string Name, List<object> Args);

    public static void Handle(HttpListenerContext context)
    {
        var raw = context.Request.RawUrl;
        var q = raw.IndexOf('?');
        var seg = (q < 0 ? raw : raw[..q]).Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        var text = new StreamReader(context.Request.InputStream).ReadToEnd();
        var code = 200;
        lock (Lock)
        {
            try
            {
                var body = text.Trim() == "" ? null : JsonNode.Parse(text);
                text = Dispatch(context.Request.HttpMethod, seg, q < 0 ? "" : raw[(q + 1)..], body)?.ToJsonString() ?? "";
            }
            catch (Exception e)
            {
                code = (e as Fail)?.Code ?? 400;
                text = new JsonObject { ["error"] = code == 404 ? "NotFound" : "BadRequest", ["message"] = e.Message }.ToJsonString();
            }
        }
        var bytes = Encoding.UTF8.GetBytes(text);
        context.Response.StatusCode = code;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
    }

    static JsonNode Dispatch(string method, string[] seg, string rql, JsonNode body)
    {
        var s = seg.Length > 2 && seg[0] == "aps" && seg[1] == "2" ? seg[2..] : new[] { "" };
        switch (s[0], s.Length, method)
        {
            case ("resources", 1, "GET"): return List(Res.Values, rql);
            case ("resources", 1, "POST"): return Create(body, null);
            case ("resources", > 1, _): return Resource(method, s[1..], rql, body);
            case ("application", 2, "GET"): return List(Res.Values.Where(o => Services.GetValueOrDefault(Id(o)) == s[1]), rql);
            case ("application", 2, "POST"): return Create(body, s[1]);
            case ("application", > 2, _): return Resource(method, s[2..], rql, body);
            case ("packages", 2, "GET"): return Packages.GetValueOrDefault(s[1]) ?? throw new Fail(404, "Package " + s[1] + " not found");
            case ("packages", 2, "PUT"): body["id"] ??= s[1]; return Packages[s[1]] = body.AsObject();
            case ("applications", 1, "GET"): return List(Packages.Values, rql);
            case ("types", 1, "POST"): return Types[(string)body["id"]] = body.AsObject();
        }
        throw new Fail(404, "No such API: " + method + " /" + string.Join('/', seg));
    }

    static JsonNode Resource(string method, string[] a, string rql, JsonNode body)
    {
        var id = a[0];
        var o = Res.GetValueOrDefault(id) ?? throw new Fail(404, "Resource " + id + " not found");
        switch (a.Length, method, a.Length > 2 && a[1] == "aps" ? a[2] : null)
        {
            case (1, "GET", _): return o;
            case (1, "PUT", _):
                foreach (var (n, v) in body.AsObject())
                {
                    if (n == "aps")
                        foreach (var (k, x) in v.AsObject().Where(p => p.Key != "id" && p.Key != "href"))
                            o["aps"][k] = x?.DeepClone();
                    else if (RelId(v) == null && RelId(o[n]) == null && !Cols.ContainsKey((id, n)))
                        o[n] = v?.DeepClone();
                }
                return o;
            case (1, "DELETE", _):
                foreach (var e in Edges().Where(e => e.To == id || e.From == id).ToList())
                    Unlink(e.From, e.Rel, e.To, false);
                foreach (var k in Cols.Keys.Where(k => k.Item1 == id).ToList())
                    Cols.Remove(k);
                Res.Remove(id);
                Services.Remove(id);
                Subs.Remove(id);
                return null;
            case (3, "GET", "subscriptions"): return List(Subs.GetValueOrDefault(id) ?? new(), rql);
            case (3, "POST", "subscriptions"):
                body["id"] = Guid.NewGuid().ToString();
                (Subs.TryGetValue(id, out var l) ? l : Subs[id] = new()).Add(body);
                return body;
            case (4, "DELETE", "subscriptions"):
                if (Subs.GetValueOrDefault(id)?.RemoveAll(x => (string)x["id"] == a[3]) > 0)
                    return null;
                throw new Fail(404, "Subscription " + a[3] + " not found");
            case (3, "GET", "links"):
                return List(Edges().Where(e => e.From == id).Select(e => LinkInfo(e.Rel, e.To))
                    .Concat(Edges().Where(e => e.To == id).Select(e => LinkInfo(e.Rel, e.From))), rql);
            case (2, "GET", _):
                return List((IEnumerable<JsonNode>)(o[a[1]] as JsonArray)
                    ?? (Cols.TryGetValue((id, a[1]), out var ids) ? ids : [RelId(o[a[1]]) ?? ""]).Select(Res.GetValueOrDefault), rql);
            case (2, "POST", _):
                var target = RelId(body) is string tid && Res.TryGetValue(tid, out var existing) ? existing : Create(body, null);
                Link(id, a[1], Id(target));
                return target;
            case (3, "DELETE", _):
                Unlink(id, a[1], a[2]);
                return null;
        }
        throw new Fail(404, "No such API: " + method + " " + R + string.Join('/', a));
    }

    static JsonObject Create(JsonNode body, string service)
    {
        var o = body.AsObject();
        var aps = (o["aps"] ??= new JsonObject()).AsObject();
        var id = (string)aps["id"] ?? Guid.NewGuid().ToString();
        aps["id"] = id;
        aps["href"] = R + id;
        aps["status"] ??= "aps:ready";
        Res[id] = o;
        if (service != null)
            Services[id] = service;
        foreach (var (n, v) in o.Where(p => p.Key != "aps").ToList())
        {
            if (v is JsonArray arr && (arr.Count > 0 && arr.All(x => RelId(x) != null) || (bool?)Schema(id, n)?["collection"] == true))
            {
                Cols[(id, n)] = new();
                o[n] = Ref(id, n);
                foreach (var t in arr.Select(RelId).Where(t => t != null))
                    Link(id, n, t);
            }
            else if (RelId(v) is string t)
            {
                o.Remove(n);
                Link(id, n, t);
            }
        }
        if (Types.GetValueOrDefault(Type(o) ?? "")?["relations"] is JsonObject rels)
            foreach (var (n, _) in rels.Where(p => (bool?)p.Value?["collection"] == true && !Cols.ContainsKey((id, p.Key))))
            {
                Cols[(id, n)] = new();
                o[n] = Ref(id, n);
            }
        return o;
    }

    static void Link(string a, string rel, string b, bool back = true)
    {
        var o = Res[a];
        var old = RelId(o[rel]);
        if (Cols.ContainsKey((a, rel)) || old == null && ((bool?)Schema(a, rel)?["collection"] ?? rel.EndsWith('s')))
        {
            var ids = Cols.TryGetValue((a, rel), out var l) ? l : Cols[(a, rel)] = new();
            o[rel] = Ref(a, rel);
            if (ids.Contains(b))
                return;
            ids.Add(b);
        }
        else
        {
            if (old == b)
                return;
            if (old != null)
                Unlink(a, rel, old);
            o[rel] = new JsonObject { ["aps"] = new JsonObject { ["id"] = b, ["href"] = R + b, ["link"] = "strong" } };
        }
        if (back && Back(a, b) is string r)
            Link(b, r, a, false);
    }

    static void Unlink(string a, string rel, string b, bool back = true)
    {
        if (Cols.TryGetValue((a, rel), out var ids))
            ids.Remove(b);
        else if (RelId(Res[a][rel]) == b)
            Res[a].Remove(rel);
        if (back && Back(a, b) is string r)
            Unlink(b, r, a, false);
    }

    // The relation of b's type whose target type a implements: the other end of a link from a to b.
    static string Back(string a, string b) =>
        Res.ContainsKey(b) && Types.GetValueOrDefault(Type(Res[b]) ?? "")?["relations"] is JsonObject rels
            ? rels.FirstOrDefault(p => Implements(Type(Res[a]), (string)p.Value?["type"])).Key : null;

    static IEnumerable<(string From, string Rel, string To)> Edges() =>
        Res.SelectMany(p => p.Value.Where(m => RelId(m.Value) != null).Select(m => (p.Key, m.Key, RelId(m.Value))))
            .Concat(Cols.SelectMany(p => p.Value.Select(t => (p.Key.Item1, p.Key.Item2, t))));

    static JsonObject LinkInfo(string rel, string id) => new() { ["name"] = rel, ["href"] = R + id, ["id"] = id };

    static JsonObject Ref(string id, string rel) => new() { ["aps"] = new JsonObject { ["href"] = R + id + "/" + rel, ["link"] = "strong" } };

    static JsonNode Schema(string id, string rel) => Types.GetValueOrDefault(Type(Res[id]) ?? "")?["relations"]?[rel];

    static string RelId(JsonNode v) => v is JsonObject o && o["aps"] is JsonObject a ? (string)a["id"] : null;

    static string Id(JsonNode o) => (string)o["aps"]["id"];

    static string Type(JsonNode o) => Prop(o, "aps.type") is JsonValue v ? (string)v : null;

    // A type implements a query type when it is that type (a query without a version matches every version, one
    // with a version matches the same major version, minor not lower) or a type its schema says it implements.
    static bool Implements(string type, string query)
    {
        if (type == null || query == null)
            return false;
        var (tb, tv) = SplitVersion(type);
        var (qb, qv) = SplitVersion(query);
        return tb == qb && (qv == null || tv != null && tv.Major == qv.Major && tv >= qv)
            || Types.GetValueOrDefault(type)?["implements"] is JsonArray a && a.Any(x => Implements((string)x, query));
    }

    static (string, Version) SplitVersion(string type)
    {
        var i = type.LastIndexOf('/');
        return Version.TryParse(type[(i + 1)..], out var v) ? (type[..i], v) : (type, null);
    }

    static JsonNode Prop(JsonNode o, string path)
    {
        foreach (var part in path.Split('.'))
            o = (o as JsonObject)?[part];
        return o;
    }

    // RQL: filters (implementing, eq, ne, lt, le, gt, ge, in, and, or, not, null()), then sort(+a,-b), then limit(o,n).
    static JsonArray List(IEnumerable<JsonNode> items, string rql)
    {
        var i = 0;
        var terms = Parse(rql, ref i).OfType<Term>().ToList();
        items = items.Where(o => o != null && terms.All(t => Match(t, o)));
        foreach (var key in terms.Where(t => t.Name == "sort").SelectMany(t => t.Args).Cast<string>().Reverse())
        {
            var path = key.TrimStart('+', '-');
            var cmp = Comparer<JsonNode>.Create((x, y) => Compare(Prop(x, path), Prop(y, path)) * (key[0] == '-' ? -1 : 1));
            items = items.OrderBy(o => o, cmp);
        }
        foreach (var t in terms.Where(t => t.Name == "limit"))
            items = items.Skip(int.Parse((string)t.Args[0])).Take(int.Parse((string)t.Args[1]));
        // This stub returns the page as a bare JSON array with no Content-Range header. The APS
        // controller reports the item range and the total count in that header.
        return new JsonArray(items.Select(o => o.DeepClone()).ToArray());
    }

    static List<object> Parse(string s, ref int i)
    {
        var args = new List<object>();
        if (i < s.Length && s[i] == ')')
            return args;
        while (true)
        {
            var start = i;
            while (i < s.Length && s[i] is not (',' or '(' or ')'))
                i++;
            var name = s[start..i];
            if (i < s.Length && s[i] == '(')
            {
                i++;
                args.Add(new Term(name, Parse(s, ref i)));
                i++;
            }
            else
                args.Add(Uri.UnescapeDataString(name));
            if (i >= s.Length || s[i] != ',')
                return args;
            i++;
        }
    }

    static bool Match(Term t, JsonNode o)
    {
        var a = t.Args;
        switch (t.Name)
        {
            case "and": return a.All(x => Match((Term)x, o));
            case "or": return a.Any(x => Match((Term)x, o));
            case "not": return !Match((Term)a[0], o);
            case "implementing": return Implements(Type(o), (string)a[0]);
            case "in": return ((Term)a[1]).Args.Any(x => Equal(Prop(o, (string)a[0]), x));
            case "eq": return Equal(Prop(o, (string)a[0]), a[1]);
            case "ne": return !Equal(Prop(o, (string)a[0]), a[1]);
            case "sort" or "limit": return true;
        }
        var v = Prop(o, (string)a[0]);
        var c = v == null ? 0 : Compare(v, JsonValue.Create((string)a[1]));
        // Any operator not handled above answers 400 in this stub, so queries using APS RQL
        // operators such as like fail here even though the APS controller accepts them.
        return t.Name switch
        {
            "lt" => v != null && c < 0, "le" => v != null && c <= 0, "gt" => v != null && c > 0, "ge" => v != null && c >= 0,
            _ => throw new Fail(400, "Unknown RQL operator " + t.Name)
        };
    }

    static bool Equal(JsonNode v, object x) =>
        x is Term { Name: "null" } ? v == null : v != null && Compare(v, JsonValue.Create((string)x)) == 0;

    static int Compare(JsonNode x, JsonNode y)
    {
        if (x == null || y == null)
            return (x == null ? 0 : 1) - (y == null ? 0 : 1);
        string a = Text(x), b = Text(y);
        return double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out var m)
            && double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
            ? m.CompareTo(n) : string.CompareOrdinal(a, b);
    }

    static string Text(JsonNode v) => v is JsonValue j && j.TryGetValue<string>(out var s) ? s : v.ToJsonString();
}
