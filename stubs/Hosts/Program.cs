// Stand-in hosts for the outside servers that the program calls: the APS controller, the POA OpenAPI and the
// YYY phone-number provider. Plain stand-ins on HttpListener at 127.0.0.1 that keep their state in memory.
// Usage: Hosts <apsPort> <poaPort> <yyyPort>
using System.Net;

var hosts = new (string Name, Action<HttpListenerContext> Handle)[]
{
    ("aps", ApsHost.Handle),
    ("poa", PoaHost.Handle),
    ("yyy", YyyHost.Handle),
};

for (var i = 0; i < hosts.Length; i++)
{
    var listener = new HttpListener();
    listener.Prefixes.Add($"http://127.0.0.1:{args[i]}/");
    listener.Start();
    var handle = hosts[i].Handle;
    new Thread(() =>
    {
        while (true)
        {
            var context = listener.GetContext();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { handle(context); }
                catch (Exception e)
                {
                    try
                    {
                        context.Response.StatusCode = 500;
                        using var writer = new StreamWriter(context.Response.OutputStream);
                        writer.Write(e.ToString());
                    }
                    catch { }
                }
                finally { try { context.Response.Close(); } catch { } }
            });
        }
    }) { IsBackground = true }.Start();
    Console.WriteLine($"{hosts[i].Name} listening on 127.0.0.1:{args[i]}");
}

Thread.Sleep(Timeout.Infinite);
