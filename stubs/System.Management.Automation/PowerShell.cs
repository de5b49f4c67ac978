// Stand-in for Windows PowerShell's PowerShell class and its streams (part of the System.Management.Automation
// replacement, only the members the project calls). Each invocation hands the scripts to PowerShell 7 (`pwsh` on
// PATH) in a new process: the runspace variables go in as PowerShell literals, the scripts run in the global scope,
// and all known and new global variables, the output, warnings, errors and the failure come back as tagged JSON.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace System.Management.Automation
{
    public enum PSInvocationState { NotStarted, Running, Stopping, Stopped, Completed, Failed, Disconnected }

    public sealed class PSInvocationStateInfo
    {
        internal PSInvocationStateInfo(PSInvocationState state, Exception reason) { State = state; Reason = reason; }

        public PSInvocationState State { get; }
        public Exception Reason { get; }
    }

    public class PSDataCollection<T> : Collection<T>
    {
        public Collection<T> ReadAll()
        {
            var all = new Collection<T>(this.ToList());
            Clear();
            return all;
        }
    }

    public class WarningRecord
    {
        public WarningRecord(string message) { Message = message; }

        public string Message { get; }
        public override string ToString() { return Message; }
    }

    public class ErrorRecord
    {
        public ErrorRecord(Exception exception) { Exception = exception; }

        public Exception Exception { get; }
        public override string ToString() { return Exception.Message; }
    }

    public sealed class PSDataStreams
    {
        /// <summary>
        /// Only Warning and Error exist here; the real PSDataStreams also has Verbose, Debug,
        /// Progress and Information collections.
        /// </summary>
        public PSDataCollection<WarningRecord> Warning { get; } = new PSDataCollection<WarningRecord>();
        public PSDataCollection<ErrorRecord> Error { get; } = new PSDataCollection<ErrorRecord>();
    }

    public class PSSnapInException : Exception
    {
        public PSSnapInException(string message) : base(message) { }
    }

    public sealed class PowerShell : IDisposable
    {
        // Helpers: __a/__l/__m build arrays, lists and maps from their arguments; __e encodes a value as a JSON node:
        // string, bool, null, or {t: type name, v: invariant text} | {t: a|sa|al|sc|ls|h|d, v: [...]} | {t: o, p, m}.
        private const string Prologue = @"[Console]::Out.WriteLine($PID)
function __a { ,$args }
function __l($l) { foreach ($x in $args) { [void]$l.Add($x) }; ,$l }
function __m($m) { for ($i = 0; $i -lt $args.Count; $i += 2) { $m[$args[$i]] = $args[$i + 1] }; ,$m }
function __e($v) {
  if ($null -eq $v) { return $null }
  $b = $v.psobject.BaseObject
  if ($b -is [string] -or $b -is [bool]) { return $b }
  if ($b -is [enum] -or $b -is [char]) { return $b.ToString() }
  if ($b -is [IConvertible] -or $b -is [timespan] -or $b -is [guid]) { return @{ t = $b.GetType().FullName; v = [Convert]::ToString($b, [cultureinfo]::InvariantCulture) } }
  $l = [Collections.Generic.List[object]]::new()
  if ($b -is [Collections.IDictionary]) {
    foreach ($p in $b.GetEnumerator()) { $l.Add((__e $p.Key)); $l.Add((__e $p.Value)) }
    return @{ v = $l; t = $(if ($b -is [Collections.Generic.IDictionary[string,string]]) { 'd' } else { 'h' }) }
  }
  if ($b -is [Collections.IEnumerable]) {
    foreach ($x in $b) { $l.Add((__e $x)) }
    return @{ v = $l; t = $(if ($b -is [string[]]) { 'sa' } elseif ($b -is [Collections.ArrayList]) { 'al' } elseif ($b -is [Collections.Specialized.StringCollection]) { 'sc' } elseif ($b -is [Collections.Generic.List[string]]) { 'ls' } else { 'a' }) }
  }
  if ($b -isnot [Management.Automation.PSCustomObject]) { return $b.ToString() }
  $p = [ordered]@{}; $m = [ordered]@{}
  foreach ($x in $v.psobject.Members) { if ($x.MemberType -eq 'NoteProperty') { $p[$x.Name] = __e $x.Value } elseif ($x.MemberType -eq 'ScriptMethod') { $m[$x.Name] = $x.Script.ToString() } }
  @{ t = 'o'; p = $p; m = $m }
}
$__r = @{ v = [ordered]@{}; o = [Collections.Generic.List[object]]::new(); w = [Collections.Generic.List[string]]::new(); e = [Collections.Generic.List[string]]::new(); f = $null }
$__s = { if ($_ -is [Management.Automation.WarningRecord]) { $__r.w.Add($_.ToString()) } elseif ($_ -is [Management.Automation.ErrorRecord]) { $__r.e.Add($_.ToString()) } else { $__r.o.Add((__e $_)) } }
$__x = $__b = $null
";

        private const string Epilogue = @"foreach ($__x in Get-Variable -Scope Global) { if (($__k -contains $__x.Name -or $__b -notcontains $__x.Name) -and $__x.Name -notin '_', 'PSItem') { $__r.v[$__x.Name] = __e $__x.Value } }
ConvertTo-Json -InputObject $__r -Depth 100 -Compress | Set-Content -LiteralPath $__p -Encoding utf8
";

        private readonly List<string> _scripts = new List<string>();
        private Task _task;
        private int _pid;
        private bool _stopping;

        private PowerShell() { }

        public static PowerShell Create() { return new PowerShell(); }

        public Runspace Runspace { get; set; }
        public PSDataStreams Streams { get; } = new PSDataStreams();
        public PSInvocationStateInfo InvocationStateInfo { get; private set; } = new PSInvocationStateInfo(PSInvocationState.NotStarted, null);

        public PowerShell AddScript(string script)
        {
            _scripts.Add(script);
            return this;
        }

        public IAsyncResult BeginInvoke<TInput, TOutput>(PSDataCollection<TInput> input, PSDataCollection<TOutput> output)
        {
            InvocationStateInfo = new PSInvocationStateInfo(PSInvocationState.Running, null);
            // The input collection is ignored here, while the real BeginInvoke feeds its items to
            // the pipeline.
            return _task = Task.Run(() => Invoke(output));
        }

        public void Stop()
        {
            _stopping = true;
            while (!_task.Wait(100))
                try { Process.GetProcessById(_pid).Kill(); } catch (Exception) { }
        }

        public void Dispose() { }

        private void Invoke<TOutput>(PSDataCollection<TOutput> output)
        {
            var dir = Path.Combine(Path.GetTempPath(), "pwsh-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                var variables = Runspace.SessionStateProxy.Variables;
                var outFile = Path.Combine(dir, "out.json");
                var run = new StringBuilder(Prologue);
                foreach (var v in variables)
                    run.AppendLine("Set-Variable -Scope Global -Name " + Quote(v.Key) + " -Value (" + Lit(v.Value) + ")");
                run.AppendLine("$__p = " + Quote(outFile) + "; $__k = (__a" + string.Concat(variables.Keys.Select(Arg)) + ")");
                run.AppendLine("$__b = (Get-Variable -Scope Global).Name");
                run.AppendLine("try {");
                // the modules that every session of this machine loads first (PS_PRELOAD_MODULES, ';'-separated)
                run.AppendLine("if ($env:PS_PRELOAD_MODULES) { Import-Module ($env:PS_PRELOAD_MODULES -split ';') }");
                if (Runspace.InitialSessionState.Modules.Count > 0)
                    run.AppendLine("Import-Module " + string.Join(", ", Runspace.InitialSessionState.Modules.Select(Quote)));
                // Each script runs as its own statement and the output of all of them is
                // collected, whereas in the real class several AddScript calls form one pipeline
                // in which each script receives the previous one's output.
                for (int i = 0; i < _scripts.Count; i++)
                {
                    var file = Path.Combine(dir, i + ".ps1");
                    File.WriteAllText(file, _scripts[i]);
                    run.AppendLine(". " + Quote(file) + " 3>&1 2>&1 | ForEach-Object $__s");
                }
                run.AppendLine("} catch { $__r.f = $_.ToString() }").Append(Epilogue);
                var runFile = Path.Combine(dir, "run.ps1");
                File.WriteAllText(runFile, run.ToString());
                string error;

                // pwsh may be a launcher that starts the engine as its child: the engine's own $PID (first line out) is what Stop kills
                using (var process = Process.Start(new ProcessStartInfo("pwsh", "-NoProfile -NonInteractive -Command \". " + Quote(runFile) + "\"")
                    { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
                {
                    var stderr = process.StandardError.ReadToEndAsync();
                    int.TryParse(process.StandardOutput.ReadLine(), out _pid);
                    // Everything else the scripts write to standard output, such as Write-Host
                    // text, is read and discarded, while the real class routes Write-Host to the
                    // Information stream.
                    process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    error = stderr.Result;
                }
                if (_stopping)
                {
                    InvocationStateInfo = new PSInvocationStateInfo(PSInvocationState.Stopped, null);
                    return;
                }
                if (!File.Exists(outFile))
                    throw new Exception("pwsh failed: " + error);

                JToken result;
                using (var reader = new JsonTextReader(new StringReader(File.ReadAllText(outFile))) { DateParseHandling = DateParseHandling.None })
                    result = JToken.ReadFrom(reader);
                // The runspace variables are replaced by copies decoded from JSON, so objects held
                // before the call are not the ones found after it, and a value that __e cannot
                // encode comes back as its ToString text; the real runspace keeps the same live
                // objects.
                variables.Clear();
                foreach (var v in ((JObject)result["v"]).Properties())
                    variables[v.Name] = Dec(v.Value);
                // Output, warnings and errors are only added here, after pwsh has exited, while
                // the real class fills these collections as the pipeline runs.
                foreach (var o in result["o"])
                {
                    var value = Dec(o);
                    output.Add((TOutput)(object)(value as PSObject ?? new PSObject(value)));
                }
                foreach (var w in result["w"])
                    Streams.Warning.Add(new WarningRecord((string)w));
                foreach (var e in result["e"])
                    Streams.Error.Add(new ErrorRecord(new Exception((string)e)));
                var failure = (string)result["f"];
                InvocationStateInfo = new PSInvocationStateInfo(failure == null ? PSInvocationState.Completed : PSInvocationState.Failed,
                    failure == null ? null : new Exception(failure));
            }
            catch (Exception ex)
            {
                InvocationStateInfo = new PSInvocationStateInfo(_stopping ? PSInvocationState.Stopped : PSInvocationState.Failed, ex);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        // A .NET value as a PowerShell expression that recreates it.
        private static string Lit(object v)
        {
            if (v == null)
                return "$null";
            if (v is bool)
                return (bool)v ? "$true" : "$false";
            if (v is string || v is char || v is Enum)
                return Quote(v.ToString());
            if (v is IConvertible || v is TimeSpan || v is Guid)
                return "[" + v.GetType().FullName + "]" + Quote(Convert.ToString(v, CultureInfo.InvariantCulture));
            var o = v as PSObject;
            if (o != null && o.BaseObject != null)
                return Lit(o.BaseObject);
            var map = v as IDictionary;
            if (map != null)
                return "(__m " + (v is IDictionary<string, string> ? "([System.Collections.Generic.Dictionary[string,string]]::new())" : "@{}")
                    + string.Concat(map.Keys.Cast<object>().Select(k => Arg(k) + Arg(map[k]))) + ")";
            var list = v as IEnumerable;
            if (list != null)
            {
                var items = string.Concat(list.Cast<object>().Select(Arg));
                var type = v is ArrayList ? "System.Collections.ArrayList" : v is StringCollection ? "System.Collections.Specialized.StringCollection"
                    : v is List<string> ? "System.Collections.Generic.List[string]" : null;
                return type != null ? "(__l ([" + type + "]::new())" + items + ")" : (v is IEnumerable<string> ? "[string[]]" : "") + "(__a" + items + ")";
            }
            // Any other object is sent as a pscustomobject of its public readable property values,
            // so the script sees a copy without the object's type or methods, where the real
            // runspace passes the object itself.
            var properties = o != null ? o.Properties.Select(p => new KeyValuePair<string, object>(p.Name, p.Value))
                : v.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                    .Select(p => new KeyValuePair<string, object>(p.Name, p.GetValue(v)));
            return "([pscustomobject]@{" + string.Join("; ", properties.Select(p => Quote(p.Key) + " = " + Lit(p.Value))) + "}"
                + (o == null ? "" : string.Concat(o.Methods.Select(m => " | Add-Member -PassThru ScriptMethod " + Quote(m.Name) + " ([scriptblock]::Create(" + Quote(m.Script.ToString()) + "))"))) + ")";
        }

        private static string Arg(object v) { return " (" + Lit(v) + ")"; }

        private static string Quote(string s) { return "'" + Regex.Replace(s, "['\u2018\u2019\u201A\u201B]", "$0$0") + "'"; }

        // A JSON node written by __e as the .NET value it stands for.
        private static object Dec(JToken n)
        {
            if (n is JValue)
                return ((JValue)n).Value;
            var t = (string)n["t"];
            var v = n["v"];
            switch (t)
            {
                case "a": return v.Select(Dec).ToArray();
                case "sa": return v.Select(x => (string)Dec(x)).ToArray();
                case "al": return new ArrayList(v.Select(Dec).ToArray());
                case "ls": return v.Select(x => (string)Dec(x)).ToList();
                case "sc":
                    var sc = new StringCollection();
                    sc.AddRange(v.Select(x => (string)Dec(x)).ToArray());
                    return sc;
                case "h":
                case "d":
                    var map = t == "h" ? new Hashtable(StringComparer.OrdinalIgnoreCase) : (IDictionary)new Dictionary<string, string>();
                    for (int i = 0; i < v.Count(); i += 2)
                        map[Dec(v[i])] = Dec(v[i + 1]);
                    return map;
                case "o":
                    var o = new PSObject();
                    foreach (var p in ((JObject)n["p"]).Properties())
                        o.Properties.Add(new PSNoteProperty(p.Name, Dec(p.Value)));
                    foreach (var m in ((JObject)n["m"]).Properties())
                        o.Methods.Add(new PSScriptMethod(m.Name, ScriptBlock.Create((string)m.Value)));
                    return o;
                default:
                    return TypeDescriptor.GetConverter(Type.GetType(t)).ConvertFromInvariantString((string)v);
            }
        }
    }
}
