using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using Xunit;

/// <summary>
/// Starts the program and its stand-ins with the start script, once per test run, and stops them at the end.
/// </summary>
public class ProgramFixture : IDisposable
{
    public const string Aps = "http://127.0.0.1:18081", Poa = "http://127.0.0.1:18082", Yyy = "http://127.0.0.1:18083";

    public static readonly string Root = FindRoot();

    public ProgramFixture()
    {
        Run("start.sh");
    }

    public void Dispose()
    {
        Run("start.sh", "stop");
    }

    public static string Post(string url, string json)
    {
        using (var client = new WebClient())
        {
            client.Headers[HttpRequestHeader.ContentType] = "application/json";
            return client.UploadString(url, json);
        }
    }

    private static void Run(string script, string arguments = "")
    {
        using (var process = Process.Start(new ProcessStartInfo("bash", script + " " + arguments)
        {
            WorkingDirectory = Root,
            UseShellExecute = false
        }))
        {
            process.WaitForExit();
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
            dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
        }
        return dir;
    }
}

[CollectionDefinition("program")]
public class ProgramCollection : ICollectionFixture<ProgramFixture>
{
}
