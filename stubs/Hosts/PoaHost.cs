// Stand-in for the POA OpenAPI (XML-RPC): answers from in-memory users the pem.* calls the program makes.
// Seed: POST /users {"login":"u@a.com","user_id":1,"subscription_id":1001,"dn":"CN=u,DC=hosting,DC=local",
// "services":["AD:a.com"]}; POST /statistics {"poaVersion":"6.0"}. GET /users shows the users with their bindings.
// Any other POST is XML-RPC; a body that is not a methodCall (the program's connection test) gets an empty 200.
using System.Collections;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

static class PoaHost
{
    public class User
    {
        public string login { get; set; }
        public int user_id { get; set; }
        public int subscription_id { get; set; }
        public string dn { get; set; }
        public List<string> services { get; set; } = new();
        public string photo { get; set; }
        public List<Binding> bindings { get; set; } = new();
    }

    public record Binding(string windows_domain, string service_name, int? subscription_id);

    class PoaError : Exception
    {
        public int Code;
        public PoaError(int code, string message) : base(message) => Code = code;
    }

    static readonly List<User> Users = new();
    static readonly Dictionary<string, string> Statistics = new() { ["poaVersion"] = "6.0" };
    static readonly Dictionary<string, string> Signatures = new()
    {
        ["pem.ad.binding.addUserBinding"] = "login:string|user_id:int, windows_domain:string, service_name:string, subscription_id:int",
    };

    public static void Handle(HttpListenerContext context)
    {
        var body = new StreamReader(context.Request.InputStream).ReadToEnd();
        string reply;
        lock (Users)
        {
            switch (context.Request.Url.AbsolutePath)
            {
                case "/users" when context.Request.HttpMethod == "GET":
                    reply = JsonSerializer.Serialize(Users);
                    break;
                case "/users":
                    var user = JsonSerializer.Deserialize<User>(body);
                    Users.RemoveAll(u => u.user_id == user.user_id || Same(u.login, user.login));
                    Users.Add(user);
                    reply = "";
                    break;
                case "/statistics":
                    foreach (var p in JsonSerializer.Deserialize<Dictionary<string, string>>(body)) Statistics[p.Key] = p.Value;
                    reply = "";
                    break;
                default:
                    var call = XDocument.Parse(body).Root;
                    if (call.Name != "methodCall") { reply = ""; break; }
                    var args = (Dictionary<string, object>)Parse(call.Element("params").Element("param").Element("value"));
                    Dictionary<string, object> answer;
                    try { answer = Call(call.Element("methodName").Value, args); }
                    catch (PoaError e)
                    {
                        answer = new() { ["status"] = -1, ["error_message"] = e.Message, ["extype_id"] = 0, ["error_code"] = e.Code, ["properties"] = new Dictionary<string, object>() };
                    }
                    reply = new XDocument(new XElement("methodResponse", new XElement("params",
                        new XElement("param", new XElement("value", Encode(answer)))))).ToString();
                    context.Response.ContentType = "text/xml";
                    break;
            }
        }
        var bytes = Encoding.UTF8.GetBytes(reply);
        context.Response.OutputStream.Write(bytes);
    }

    static Dictionary<string, object> Call(string method, Dictionary<string, object> a)
    {
        object result = null;
        switch (method)
        {
            case "pem.getUserByLogin":
                result = new Dictionary<string, object> { ["user_id"] = Find(a).user_id };
                break;
            case "pem.getUserInfo":
                var u = Find(a);
                result = new Dictionary<string, object>
                {
                    ["user_id"] = u.user_id, ["subscription_id"] = u.subscription_id, ["login"] = u.login, ["enabled"] = true, ["status"] = 0,
                    ["properties"] = new object[0],
                    ["services"] = u.services.Concat(u.bindings.Select(b => "AD:" + b.windows_domain)).Distinct().ToArray(),
                };
                break;
            case "pem.ad.binding.getUserInfo":
                u = Find(a);
                result = new Dictionary<string, object> { ["ad_entries"] = u.bindings.Select(b => Dn(u, b.windows_domain)).Distinct().ToArray() };
                break;
            case "pem.ad.binding.addUserBinding":
                u = Find(a);
                var sub = a.GetValueOrDefault("subscription_id") as int?;
                if (sub != null && !Users.Any(x => x.subscription_id == sub))
                    throw new PoaError(2006, $"Subscription #{sub} does not exist");
                var binding = new Binding((string)a["windows_domain"], (string)a["service_name"], sub);
                if (!u.bindings.Any(b => Same(b.windows_domain, binding.windows_domain) && Same(b.service_name, binding.service_name)))
                    u.bindings.Add(binding);
                result = Dn(u, binding.windows_domain);
                break;
            case "pem.ad.binding.removeUserBinding":
                u = Find(a);
                u.bindings.RemoveAll(b => Same(b.windows_domain, (string)a["windows_domain"]) && Same(b.service_name, (string)a["service_name"]));
                break;
            case "pem.getMethodSignature":
                if (!Signatures.TryGetValue((string)a["method_name"], out var signature))
                    throw new PoaError(1, $"Method {a["method_name"]} does not exist");
                return new() { ["status"] = 0, ["signature"] = signature };
            case "pem.statistics.getStatisticsReport":
                result = ((object[])a["reports"]).Select(r => (string)((Dictionary<string, object>)r)["name"]).Where(Statistics.ContainsKey)
                    .Select(n => new Dictionary<string, object> { ["name"] = n, ["value"] = Statistics[n] }).ToArray();
                break;
            case "pem.getUserPhotoByLogin":
                result = Find(a).photo;
                break;
            case "pem.setUserPhotoByLogin":
                Find(a).photo = (string)a["photo_contents"];
                break;
            default:
                throw new PoaError(1, $"Method {method} does not exist");
        }
        return new() { ["status"] = 0, ["result"] = result };
    }

    static bool Same(string x, string y) => string.Equals(x, y, StringComparison.OrdinalIgnoreCase);

    static User Find(Dictionary<string, object> a) =>
        (a.TryGetValue("login", out var login)
            ? Users.FirstOrDefault(u => Same(u.login, (string)login))
            : Users.FirstOrDefault(u => u.user_id == (int)a["user_id"]))
        ?? throw new PoaError(1000, $"User {login ?? a["user_id"]} does not exist");

    // The user's AD entry in a domain: the seeded DN when it lies in that domain, otherwise CN=<login> in it.
    static string Dn(User u, string domain)
    {
        var dc = "DC=" + domain.Replace(".", ",DC=");
        return u.dn != null && u.dn.EndsWith(dc, StringComparison.OrdinalIgnoreCase) ? u.dn : $"CN={u.login},{dc}";
    }

    static object Parse(XElement value)
    {
        var e = value.Elements().FirstOrDefault();
        // Untyped values are read as strings, as XML-RPC specifies, but dateTime.iso8601 and
        // base64 values come back as their raw text rather than as a date or bytes.
        return e?.Name.LocalName switch
        {
            null => value.Value,
            "i4" or "int" => int.Parse(e.Value),
            "boolean" => e.Value.Trim() == "1",
            "double" => double.Parse(e.Value, CultureInfo.InvariantCulture),
            "array" => e.Element("data").Elements("value").Select(Parse).ToArray(),
            "struct" => e.Elements("member").ToDictionary(m => m.Element("name").Value, m => Parse(m.Element("value"))),
            _ => e.Value,
        };
    }

    /// <summary>
    /// Values other than int, bool, string, maps and sequences, such as a double, are written as
    /// XML-RPC strings, and struct members whose value is null are left out because base XML-RPC
    /// has no null value.
    /// </summary>
    static XElement Encode(object v) => v switch
    {
        int i => new XElement("int", i),
        bool b => new XElement("boolean", b ? 1 : 0),
        string s => new XElement("string", s),
        IDictionary<string, object> d => new XElement("struct", d.Where(p => p.Value != null).Select(p =>
            new XElement("member", new XElement("name", p.Key), new XElement("value", Encode(p.Value))))),
        IEnumerable l => new XElement("array", new XElement("data", l.Cast<object>().Select(x => new XElement("value", Encode(x))))),
        _ => new XElement("string", v.ToString()),
    };
}
