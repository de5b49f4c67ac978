using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using Xunit;

/// <summary>
/// Starts the program and its stand-ins with the start script, once per test run, and stops them at the end.
/// Requests go to the program as the APS controller sends them.
/// </summary>
public class ProgramFixture : IDisposable
{
    /// <summary>
    /// Ports derive from PORT_BASE (default 18080). The start script inherits this process's
    /// environment, so it sees the same base.
    /// </summary>
    public static readonly int Base = int.Parse(Environment.GetEnvironmentVariable("PORT_BASE") ?? "18080");

    public static readonly string App = Url(0), Aps = Url(1), Poa = Url(2), Yyy = Url(3);

    public static readonly string Root = FindRoot();

    public static readonly string LyncState = Path.Combine(Root, ".run", "lync.json");

    /// <summary>
    /// A request that runs longer than ten minutes throws TaskCanceledException instead of
    /// returning a status.
    /// </summary>
    private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

    public ProgramFixture()
    {
        // Processes started here keep the environment they had at start, so the variables set
        // below reach only this test process and what it starts later.
        Run("start.sh");

        // the environment that the start script gives the program's PowerShell, for the actions run in tests
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, ".tools") + ":" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("PSModulePath", Path.Combine(Root, "stubs"));
        Environment.SetEnvironmentVariable("PS_PRELOAD_MODULES", "Lync");
        Environment.SetEnvironmentVariable("LYNC_STATE_FILE", LyncState);
    }

    public void Dispose()
    {
        // A non-zero exit of the stop run throws from Dispose.
        Run("start.sh", "stop");
    }

    private static string Url(int offset)
    {
        return "http://127.0.0.1:" + (Base + offset);
    }

    public static string Post(string url, string json)
    {
        return Send("POST", url, json).Body;
    }

    /// <summary>
    /// Sends a request; paths starting with "/aps/" go to the program with the APS controller's headers.
    /// </summary>
    public static Response Send(string method, string url, string json = null, string instanceId = "instance-1", string controllerUri = null)
    {
        // A path starting with "/" is relative to App; any other URL is used as given.
        var request = new HttpRequestMessage(new HttpMethod(method), url.StartsWith("/") ? App + url : url);
        // A null instanceId sends an /aps/ request without the APS headers; other URLs never get
        // them.
        if (url.StartsWith("/aps/") && instanceId != null)
        {
            request.Headers.Add("APS-Instance-ID", instanceId);
            request.Headers.Add("APS-Controller-URI", controllerUri ?? Aps + "/");
        }
        if (json != null)
        {
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }
        // The body is read before the response is disposed.
        using (var response = Client.SendAsync(request).Result)
        {
            return new Response { Status = response.StatusCode, Body = response.Content.ReadAsStringAsync().Result };
        }
    }

    /// <summary>
    /// A call to the APS controller stand-in's REST API (/aps/2/...), as the APS controller holds its resources.
    /// </summary>
    public static Newtonsoft.Json.Linq.JToken ApsRequest(string method, string path, object body = null)
    {
        var text = Send(method, Aps + "/aps/2/" + path, body == null ? null : Newtonsoft.Json.JsonConvert.SerializeObject(body)).Body;
        // An empty body gives null instead of a parse error.
        return text == "" ? null : Newtonsoft.Json.Linq.JToken.Parse(text);
    }

    /// <summary>
    /// The shape APS uses to link one resource to another, for example { "aps": { "id": "x" } }.
    /// </summary>
    public static object Link(string id) => new { aps = new { id } };

    public class Response
    {
        public HttpStatusCode Status;
        public string Body;
    }

    private static void Run(string script, string arguments = "")
    {
        // The script and its arguments are joined with one space, so neither may contain spaces.
        using (var process = Process.Start(new ProcessStartInfo("bash", script + " " + arguments)
        {
            WorkingDirectory = Root,
            UseShellExecute = false
        }))
        {
            process.WaitForExit();
            // A failing start fails the fixture, and with it every test in the "program"
            // collection.
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException(script + " failed with " + process.ExitCode);
            }
        }
    }

    private static string FindRoot()
    {
        var dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "Elratix.sln")))
        {
            // BaseDirectory ends with a separator. Without TrimEnd, GetDirectoryName("/a/b/")
            // gives "/a/b" instead of "/a", and the walk never moves up.
            dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
        }
        return dir;
    }
}

/// <summary>
/// Tests in this collection share one ProgramFixture and never run in parallel with each other, so
/// start.sh runs once per run.
/// </summary>
[CollectionDefinition("program")]
public class ProgramCollection : ICollectionFixture<ProgramFixture>
{
}
