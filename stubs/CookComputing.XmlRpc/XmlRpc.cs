// Stand-in for the XML-RPC.NET library (CookComputing.XmlRpc): only the members the OpenAPI wrapper uses.
// A proxy of an interface whose methods carry [XmlRpcMethod] encodes each call as XML-RPC, posts it over HTTP
// and decodes the methodResponse into the method's return type.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Serialization;
using System.Threading;
using System.Xml.Linq;

namespace CookComputing.XmlRpc
{
    public enum MappingAction { Ignore, Error }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class XmlRpcMissingMappingAttribute : Attribute
    {
        public XmlRpcMissingMappingAttribute(MappingAction action) { Action = action; }
        public MappingAction Action { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class XmlRpcMethodAttribute : Attribute
    {
        public XmlRpcMethodAttribute(string method) { Method = method; }
        public string Method { get; private set; }
        public bool StructParams { get; set; }
    }

    public class XmlRpcStruct : Hashtable { }

    [Serializable]
    public class XmlRpcFaultException : ApplicationException
    {
        public XmlRpcFaultException(int faultCode, string faultString) : base("Server returned a fault exception: [" + faultCode + "] " + faultString)
        {
            FaultCode = faultCode;
            FaultString = faultString;
        }
        // serializable: the proxy hands exceptions back to the caller through remoting messages
        protected XmlRpcFaultException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            FaultCode = info.GetInt32("FaultCode");
            FaultString = info.GetString("FaultString");
        }
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("FaultCode", FaultCode);
            info.AddValue("FaultString", FaultString);
        }
        public int FaultCode { get; private set; }
        public string FaultString { get; private set; }
    }

    public class XmlRpcRequestEventArgs : EventArgs
    {
        public XmlRpcRequestEventArgs(long requestNum, Stream stream) { RequestNum = requestNum; RequestStream = stream; }
        public long RequestNum { get; private set; }
        public Stream RequestStream { get; private set; }
    }

    public class XmlRpcResponseEventArgs : EventArgs
    {
        public XmlRpcResponseEventArgs(long requestNum, Stream stream) { RequestNum = requestNum; ResponseStream = stream; }
        public long RequestNum { get; private set; }
        public Stream ResponseStream { get; private set; }
    }

    public delegate void XmlRpcRequestEventHandler(object sender, XmlRpcRequestEventArgs args);
    public delegate void XmlRpcResponseEventHandler(object sender, XmlRpcResponseEventArgs args);

    public interface IXmlRpcProxy
    {
        string Url { get; set; }
        ICredentials Credentials { get; set; }
        event XmlRpcRequestEventHandler RequestEvent;
        event XmlRpcResponseEventHandler ResponseEvent;
    }

    public class XmlRpcLogger
    {
        public void Attach(IXmlRpcProxy proxy)
        {
            proxy.RequestEvent += OnRequest;
            proxy.ResponseEvent += OnResponse;
        }

        protected virtual void OnRequest(object sender, XmlRpcRequestEventArgs e) { }
        protected virtual void OnResponse(object sender, XmlRpcResponseEventArgs e) { }
    }

    public static class XmlRpcProxyGen
    {
        public static T Create<T>() { return (T)new Proxy(typeof(T)).GetTransparentProxy(); }
    }

    class Proxy : RealProxy
    {
        static long _requestNum;
        string _url;
        ICredentials _credentials;
        XmlRpcRequestEventHandler _request;
        XmlRpcResponseEventHandler _response;

        public Proxy(Type type) : base(type) { }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            var method = (MethodInfo)call.MethodBase;
            object result = null;
            try
            {
                switch (method.Name)
                {
                    case "get_Url": result = _url; break;
                    case "set_Url": _url = (string)call.Args[0]; break;
                    case "get_Credentials": result = _credentials; break;
                    case "set_Credentials": _credentials = (ICredentials)call.Args[0]; break;
                    case "add_RequestEvent": _request += (XmlRpcRequestEventHandler)call.Args[0]; break;
                    case "add_ResponseEvent": _response += (XmlRpcResponseEventHandler)call.Args[0]; break;
                    // Only adding event handlers is handled above. In this stub,
                    // remove_RequestEvent and remove_ResponseEvent fall through to Call, which
                    // throws because they carry no XmlRpcMethod attribute. XML-RPC.NET proxies do
                    // allow handlers to be removed.
                    default: result = Call(method, call.Args); break;
                }
            }
            catch (Exception e) { return new ReturnMessage(e, call); }
            return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
        }

        object Call(MethodInfo method, object[] args)
        {
            var attr = (XmlRpcMethodAttribute)method.GetCustomAttributes(typeof(XmlRpcMethodAttribute), false)[0];
            var names = method.GetParameters().Select(p => p.Name).ToArray();
            var values = attr.StructParams
                ? new[] { new XElement("struct", args.Select((a, i) => Member(names[i], a))) }
                : args.Select(Encode);
            var body = new MemoryStream();
            new XDocument(new XElement("methodCall", new XElement("methodName", attr.Method),
                new XElement("params", values.Select(v => new XElement("param", new XElement("value", v)))))).Save(body);
            long num = Interlocked.Increment(ref _requestNum);
            body.Position = 0;
            if (_request != null) _request(GetTransparentProxy(), new XmlRpcRequestEventArgs(num, body));

            var request = (HttpWebRequest)WebRequest.Create(_url);
            request.Method = "POST";
            request.ContentType = "text/xml";
            request.Credentials = _credentials;
            using (var stream = request.GetRequestStream()) body.WriteTo(stream);
            var reply = new MemoryStream();
            using (var response = request.GetResponse())
                response.GetResponseStream().CopyTo(reply);
            reply.Position = 0;
            if (_response != null) _response(GetTransparentProxy(), new XmlRpcResponseEventArgs(num, reply));

            var root = XDocument.Load(reply).Root;
            var fault = root.Element("fault");
            if (fault != null)
            {
                var s = (XmlRpcStruct)Parse(fault.Element("value"));
                throw new XmlRpcFaultException(Convert.ToInt32(s["faultCode"]), (string)s["faultString"]);
            }
            return Map(Parse(root.Element("params").Element("param").Element("value")), method.ReturnType);
        }

        static XElement Member(string name, object value)
        {
            return value == null ? null : new XElement("member", new XElement("name", name), new XElement("value", Encode(value)));
        }

        static XElement Encode(object v)
        {
            if (v is int) return new XElement("int", v);
            if (v is bool) return new XElement("boolean", (bool)v ? 1 : 0);
            if (v is string) return new XElement("string", v);
            if (v is double) return new XElement("double", ((double)v).ToString(CultureInfo.InvariantCulture));
            if (v is DateTime) return new XElement("dateTime.iso8601", ((DateTime)v).ToString("yyyyMMdd'T'HH':'mm':'ss"));
            if (v is IDictionary)
                return new XElement("struct", ((IDictionary)v).Cast<DictionaryEntry>().Select(e => Member(e.Key.ToString(), e.Value)));
            // A byte[] lands in this IEnumerable branch and each byte in the reflection branch
            // below, so the stub sends it as an array of empty structs. XML-RPC.NET sends a byte[]
            // as base64.
            if (v is IEnumerable)
                return new XElement("array", new XElement("data", ((IEnumerable)v).Cast<object>().Select(e => new XElement("value", Encode(e)))));
            var t = v.GetType();
            return new XElement("struct",
                t.GetFields(BindingFlags.Public | BindingFlags.Instance).Select(f => Member(f.Name, f.GetValue(v))),
                t.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                    .Select(p => Member(p.Name, p.GetValue(v, null))));
        }

        static object Parse(XElement value)
        {
            var e = value.Elements().FirstOrDefault();
            if (e == null) return value.Value;
            switch (e.Name.LocalName)
            {
                case "i4": case "int": return int.Parse(e.Value, CultureInfo.InvariantCulture);
                case "boolean": return e.Value.Trim() == "1";
                case "double": return double.Parse(e.Value, CultureInfo.InvariantCulture);
                case "dateTime.iso8601": return DateTime.ParseExact(e.Value.Trim(), "yyyyMMdd'T'HH':'mm':'ss", CultureInfo.InvariantCulture);
                case "base64": return Convert.FromBase64String(e.Value);
                case "array": return e.Element("data").Elements("value").Select(Parse).ToArray();
                case "struct":
                    var s = new XmlRpcStruct();
                    foreach (var m in e.Elements("member")) s[m.Element("name").Value] = Parse(m.Element("value"));
                    return s;
                default: return e.Value;
            }
        }

        static object Map(object v, Type t)
        {
            t = Nullable.GetUnderlyingType(t) ?? t;
            if (v == null || t == typeof(object)) return v;
            if (t.IsArray)
            {
                var items = (object[])v;
                var a = Array.CreateInstance(t.GetElementType(), items.Length);
                for (int i = 0; i < items.Length; i++) a.SetValue(Map(items[i], t.GetElementType()), i);
                return a;
            }
            var s = v as XmlRpcStruct;
            if (s == null) return Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
            var o = Activator.CreateInstance(t);
            var missing = (XmlRpcMissingMappingAttribute)Attribute.GetCustomAttribute(t, typeof(XmlRpcMissingMappingAttribute), true);
            foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (s.ContainsKey(f.Name)) f.SetValue(o, Map(s[f.Name], f.FieldType));
                else if ((missing == null || missing.Action == MappingAction.Error) && Nullable.GetUnderlyingType(f.FieldType) == null)
                    throw new InvalidCastException("Missing non-optional member " + f.Name + " of " + t.Name);
            }
            return o;
        }
    }
}
