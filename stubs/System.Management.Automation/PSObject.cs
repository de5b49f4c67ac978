// Stand-in for Windows PowerShell's PSObject, its members and ScriptBlock (part of the System.Management.Automation
// replacement): only note properties and script methods, which the pwsh hand-over recreates on the PowerShell 7 side.
using System.Collections.ObjectModel;
using System.Linq;

namespace System.Management.Automation
{
    public class PSObject
    {
        /// <summary>
        /// Here BaseObject stays null, while the real parameterless constructor wraps a
        /// PSCustomObject.
        /// </summary>
        public PSObject() { }
        public PSObject(object obj) { BaseObject = obj; }

        public object BaseObject { get; }
        public PSMemberInfoCollection<PSNoteProperty> Properties { get; } = new PSMemberInfoCollection<PSNoteProperty>();
        public PSMemberInfoCollection<PSScriptMethod> Methods { get; } = new PSMemberInfoCollection<PSScriptMethod>();

        public override string ToString()
        {
            return BaseObject != null ? BaseObject.ToString() : "@{" + string.Join("; ", Properties.Select(p => p.Name + "=" + p.Value)) + "}";
        }
    }

    public abstract class PSMemberInfo
    {
        public string Name { get; protected set; }
    }

    public class PSNoteProperty : PSMemberInfo
    {
        public PSNoteProperty(string name, object value) { Name = name; Value = value; }

        public object Value { get; set; }
    }

    public class PSScriptMethod : PSMemberInfo
    {
        public PSScriptMethod(string name, ScriptBlock script) { Name = name; Script = script; }

        public ScriptBlock Script { get; }
    }

    public class PSMemberInfoCollection<T> : Collection<T> where T : PSMemberInfo
    {
        public T this[string name]
        {
            get { return this.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }
    }

    public class ScriptBlock
    {
        private readonly string _text;

        private ScriptBlock(string text) { _text = text; }

        /// <summary>
        /// Create stores the text without parsing it, unlike the real ScriptBlock.Create, which
        /// throws on a syntax error.
        /// </summary>
        public static ScriptBlock Create(string script) { return new ScriptBlock(script); }

        public override string ToString() { return _text; }
    }
}
