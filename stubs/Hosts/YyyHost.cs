// Stand-in for the YYY phone-number provider's API: blocks/request, blocks/release, profiles/assign and
// profiles/unassign, answered from its own state in memory. GET state answers that state; PUT blockSizes
// ({"<blockType>": size, ...}) sets the block size the provider gives each block type (none: an empty answer).
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

static class YyyHost
{
    static readonly JsonObject Sizes = new(), Blocks = new(), Assignments = new();

    public static void Handle(HttpListenerContext context)
    {
        var text = new StreamReader(context.Request.InputStream).ReadToEnd();
        var seg = context.Request.Url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var code = 200;
        lock (Sizes)
        {
            var b = text.Trim() == "" ? new JsonObject() : JsonNode.Parse(text).AsObject();
            var block = (string)b["blockId"] ?? "";
            var number = (string)b["phoneNumber"] ?? "";
            text = "";
            switch (context.Request.HttpMethod + " " + string.Join('/', seg.TakeLast(2)))
            {
                case "POST blocks/request":
                    var size = Sizes[(string)b["blockType"] ?? ""]?.DeepClone();
                    Blocks[block] = new JsonObject { ["subscriptionId"] = b["subscriptionId"]?.DeepClone(), ["blockType"] = b["blockType"]?.DeepClone(), ["blockSize"] = size };
                    if (size != null)
                        text = new JsonObject { ["blockSize"] = size.DeepClone() }.ToJsonString();
                    break;
                case "POST blocks/release":
                    if (Blocks[block] is JsonObject o && o["released"] == null)
                        o["released"] = true;
                    else
                        (code, text) = (404, "No requested block " + block);
                    break;
                case "POST profiles/assign":
                    Assignments[number] = new JsonObject { ["subscriptionId"] = b["subscriptionId"]?.DeepClone(), ["profileName"] = b["profileName"]?.DeepClone() };
                    break;
                case "POST profiles/unassign":
                    if (!Assignments.Remove(number))
                        (code, text) = (404, "Number " + number + " is not assigned");
                    break;
                case "PUT blockSizes":
                    foreach (var (k, v) in b)
                        Sizes[k] = v?.DeepClone();
                    break;
                case "GET state":
                    text = new JsonObject { ["blockSizes"] = Sizes.DeepClone(), ["blocks"] = Blocks.DeepClone(), ["assignments"] = Assignments.DeepClone() }.ToJsonString();
                    break;
                default:
                    (code, text) = (404, "No such API");
                    break;
            }
        }
        var bytes = Encoding.UTF8.GetBytes(text);
        context.Response.StatusCode = code;
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
    }
}
