// Stand-in for XML-RPC.NET (CookComputing.XmlRpc), which no package registry here serves.
// It holds only the members that the project uses: XmlRpcProxyGen builds a client for an
// interface whose methods carry XmlRpcMethod attributes, and each call is sent to Url as an
// XML-RPC methodCall; the methodResponse becomes the method's return type, a fault an
// XmlRpcFaultException.
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Xml.Linq;

namespace CookComputing.XmlRpc
{
    [AttributeUsage(AttributeTargets.Method)]
    public class XmlRpcMethodAttribute : Attribute
    {
        public XmlRpcMethodAttribute(string method)
        {
            Method = method;
        }

        public string Method { get; }
    }

    public enum MappingAction
    {
        Ignore
    }

    /// <summary>
    /// Members of a struct that are null are left out when sending, and members that a response
    /// holds but the struct lacks are skipped when receiving; this client always does both.
    /// </summary>
    [AttributeUsage(AttributeTargets.Struct | AttributeTargets.Class)]
    public class XmlRpcMissingMappingAttribute : Attribute
    {
        public XmlRpcMissingMappingAttribute(MappingAction action)
        {
        }
    }

    public class XmlRpcException : ApplicationException
    {
        public XmlRpcException(string message) : base(message)
        {
        }
    }

    public class XmlRpcFaultException : XmlRpcException
    {
        public XmlRpcFaultException(int faultCode, string faultString) : base(faultString)
        {
            FaultCode = faultCode;
            FaultString = faultString;
        }

        public int FaultCode { get; }
        public string FaultString { get; }
    }

    public class XmlRpcClientProtocol
    {
        public string Url { get; set; }

        /// <summary>
        /// Sends one methodCall and returns its result as returnType.
        /// </summary>
        protected object Invoke(string method, Type returnType, object[] parameters)
        {
            var call = new XElement("methodCall",
                new XElement("methodName", method),
                new XElement("params", parameters.Select(p => new XElement("param", ToValue(p)))));

            string response;
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.ContentType] = "text/xml";
                response = client.UploadString(Url, "<?xml version=\"1.0\"?>" + call);
            }

            var root = XDocument.Parse(response).Root;
            var fault = root.Element("fault");
            if (fault != null)
            {
                var members = fault.Element("value").Element("struct").Elements("member")
                    .ToDictionary(m => m.Element("name").Value, m => m.Element("value"));
                throw new XmlRpcFaultException((int)FromValue(members["faultCode"], typeof(int)), (string)FromValue(members["faultString"], typeof(string)));
            }
            return FromValue(root.Element("params").Element("param").Element("value"), returnType);
        }

        static XElement ToValue(object value)
        {
            XElement typed;
            switch (value)
            {
                case string text:
                    typed = new XElement("string", text);
                    break;
                case int number:
                    typed = new XElement("int", number);
                    break;
                case bool flag:
                    typed = new XElement("boolean", flag ? "1" : "0");
                    break;
                case DateTime date:
                    typed = new XElement("dateTime.iso8601", date.ToString("yyyyMMdd'T'HH':'mm':'ss", CultureInfo.InvariantCulture));
                    break;
                case byte[] bytes:
                    typed = new XElement("base64", Convert.ToBase64String(bytes));
                    break;
                case Array array:
                    typed = new XElement("array", new XElement("data", array.Cast<object>().Select(ToValue)));
                    break;
                default:
                    // Only public fields become struct members here, both when sending and, below,
                    // when receiving; XML-RPC.NET also maps public properties.
                    typed = new XElement("struct", value.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
                        .Where(field => field.GetValue(value) != null)
                        .Select(field => new XElement("member", new XElement("name", field.Name), ToValue(field.GetValue(value)))));
                    break;
            }
            return new XElement("value", typed);
        }

        static object FromValue(XElement value, Type type)
        {
            var typed = value.Elements().FirstOrDefault();
            if (typed == null)
                return Convert.ChangeType(value.Value, type, CultureInfo.InvariantCulture);

            switch (typed.Name.LocalName)
            {
                case "array":
                    var items = typed.Element("data").Elements("value").ToList();
                    var elementType = type.IsArray ? type.GetElementType() : typeof(object);
                    var array = Array.CreateInstance(elementType, items.Count);
                    for (int i = 0; i < items.Count; i++)
                        array.SetValue(FromValue(items[i], elementType), i);
                    return array;
                case "struct":
                    var result = Activator.CreateInstance(type);
                    foreach (var member in typed.Elements("member"))
                    {
                        // A response member is matched to a field only by its exact name;
                        // XML-RPC.NET also matches properties.
                        var field = type.GetField(member.Element("name").Value);
                        if (field != null)
                            field.SetValue(result, FromValue(member.Element("value"), field.FieldType));
                    }
                    return result;
                case "nil":
                    return null;
                case "boolean":
                    return Convert.ChangeType(typed.Value.Trim() == "1", type, CultureInfo.InvariantCulture);
                case "base64":
                    return Convert.FromBase64String(typed.Value);
                case "dateTime.iso8601":
                    var date = DateTime.ParseExact(typed.Value.Trim().TrimEnd('Z'), new[] { "yyyyMMdd'T'HH':'mm':'ss", "yyyy-MM-dd'T'HH':'mm':'ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None);
                    return Convert.ChangeType(date, type, CultureInfo.InvariantCulture);
                default:
                    return Convert.ChangeType(typed.Value, type, CultureInfo.InvariantCulture);
            }
        }
    }

    public static class XmlRpcProxyGen
    {
        /// <summary>
        /// Emits a class that derives from XmlRpcClientProtocol and implements the interface,
        /// each method passing its XmlRpcMethod name, return type and arguments to Invoke.
        /// </summary>
        public static object Create(Type itf)
        {
            var module = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(itf.Name + "Proxy"), AssemblyBuilderAccess.Run).DefineDynamicModule(itf.Name + "Proxy");
            var type = module.DefineType(itf.Name + "Proxy", TypeAttributes.Public | TypeAttributes.Class, typeof(XmlRpcClientProtocol), new[] { itf });
            var invoke = typeof(XmlRpcClientProtocol).GetMethod("Invoke", BindingFlags.Instance | BindingFlags.NonPublic);
            var typeFromHandle = typeof(Type).GetMethod("GetTypeFromHandle");

            foreach (var method in itf.GetMethods())
            {
                var attribute = (XmlRpcMethodAttribute)Attribute.GetCustomAttribute(method, typeof(XmlRpcMethodAttribute));
                var parameters = method.GetParameters();
                var builder = type.DefineMethod(method.Name, MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.Final | MethodAttributes.HideBySig | MethodAttributes.NewSlot,
                    method.ReturnType, parameters.Select(p => p.ParameterType).ToArray());
                var il = builder.GetILGenerator();
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Ldstr, attribute.Method);
                il.Emit(OpCodes.Ldtoken, method.ReturnType);
                il.Emit(OpCodes.Call, typeFromHandle);
                il.Emit(OpCodes.Ldc_I4, parameters.Length);
                il.Emit(OpCodes.Newarr, typeof(object));
                for (int i = 0; i < parameters.Length; i++)
                {
                    il.Emit(OpCodes.Dup);
                    il.Emit(OpCodes.Ldc_I4, i);
                    il.Emit(OpCodes.Ldarg, i + 1);
                    if (parameters[i].ParameterType.IsValueType)
                        il.Emit(OpCodes.Box, parameters[i].ParameterType);
                    il.Emit(OpCodes.Stelem_Ref);
                }
                il.Emit(OpCodes.Call, invoke);
                il.Emit(OpCodes.Unbox_Any, method.ReturnType);
                il.Emit(OpCodes.Ret);
                type.DefineMethodOverride(builder, method);
            }
            return Activator.CreateInstance(type.CreateType());
        }
    }
}
