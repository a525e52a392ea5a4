// Stand-in for the RemObjects SDK for .NET, written for ScaleServerService:
// messages and the serializer. All message classes (SoapMessage and BinMessage too)
// speak one JSON wire format, through Newtonsoft.Json:
//   request  {"id":"..","method":"Service.Method","params":{"Name":value,...}}
//   answer   {"id":..,"result":{"Result":value,...}}  (WrapResult)  or  {"id":..,"result":value}
//   error    {"id":..,"error":{"message":".."}}
// The id is echoed. Guid, string, bool are JSON values, a ComplexType an object
// (through its WriteComplex/ReadComplex), an array an array.
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RemObjects.SDK.Server;
using RemObjects.SDK.Types;

namespace RemObjects.SDK
{
    public interface IMessage
    {
        void InitializeRequestMessage(IClientChannel channel, string libraryName, string interfaceName, string methodName);
        void InitializeResponseMessage(IServerChannelInfo channelInfo, string libraryName, string interfaceName, string messageName);
        void FinalizeMessage();
        void WriteGuid(string name, Guid value);
        void WriteAnsiString(string name, string value);
        void WriteBoolean(string name, bool value);
        Guid ReadGuid(string name);
        string ReadAnsiString(string name);
        bool ReadBoolean(string name);
        object Read(string name, Type type, StreamingFormat format);
        void Write(string name, object value, Type type, StreamingFormat format);
    }

    public abstract class Message : IMessage
    {
        internal bool wrapResult = true;
        internal bool sendExtendedException;
        private JToken id;
        private string method;
        private bool isRequest;
        private Serializer values = new Serializer(new JObject(), false);
        private string text;

        internal string Method => method; // "Service.Method"

        internal string Text => text ?? (text = Compose());

        public void InitializeRequestMessage(IClientChannel channel, string libraryName, string interfaceName, string methodName)
        {
            Clear();
            id = Guid.NewGuid().ToString();
            method = interfaceName + "." + methodName;
            isRequest = true;
        }

        public void InitializeResponseMessage(IServerChannelInfo channelInfo, string libraryName, string interfaceName, string messageName)
        {
            isRequest = false;
            values = new Serializer(new JObject(), false);
            text = null;
        }

        public void FinalizeMessage() => text = Compose();

        public void WriteGuid(string name, Guid value) => values.Write(name, value);

        public void WriteAnsiString(string name, string value) => values.Write(name, value);

        public void WriteBoolean(string name, bool value) => values.Write(name, value);

        public Guid ReadGuid(string name) => values.ReadGuid(name);

        public string ReadAnsiString(string name) => values.ReadAnsiString(name);

        public bool ReadBoolean(string name) => values.ReadBoolean(name);

        public object Read(string name, Type type, StreamingFormat format) => values.Read(name, type);

        public void Write(string name, object value, Type type, StreamingFormat format) => values.Write(name, value);

        /// <summary>A message with the same settings (WrapResult, ...) and no content.</summary>
        internal Message CreateCopy()
        {
            Message copy = (Message)MemberwiseClone();
            copy.Clear();
            return copy;
        }

        internal void Clear()
        {
            id = null;
            method = null;
            isRequest = false;
            values = new Serializer(new JObject(), false);
            text = null;
        }

        /// <summary>Server side: takes in a request; its params are then read by name.</summary>
        internal void ParseRequest(string body)
        {
            JObject request = Parse(body) as JObject;
            if (request == null)
            {
                throw new FormatException("The request is not a JSON object.");
            }
            id = request["id"];
            method = (string)request["method"];
            values = new Serializer(request["params"] as JObject ?? new JObject(), false);
        }

        internal string ComposeError(Exception error)
        {
            string message = sendExtendedException ? error.Message : "An error occurred on the server.";
            JObject answer = new JObject { ["id"] = id ?? JValue.CreateNull(), ["error"] = new JObject { ["message"] = message } };
            return answer.ToString(Formatting.None);
        }

        /// <summary>
        /// Client side: takes in an answer; a value is then read by name from the wrapped
        /// result, or is the bare result. Throws on an error answer, and throws
        /// transportError (a failed HTTP call) when the text is no JSON answer.
        /// </summary>
        internal void ParseAnswer(string body, Exception transportError)
        {
            JObject answer = null;
            try
            {
                answer = Parse(body) as JObject;
            }
            catch (JsonException)
            {
            }
            JToken error = answer?["error"];
            if (error != null && error.Type != JTokenType.Null)
            {
                JToken message = error.Type == JTokenType.Object ? error["message"] : error;
                throw new Exception((message ?? error).ToString());
            }
            if (answer == null || transportError != null)
            {
                throw transportError ?? new FormatException("The answer is not a JSON object.");
            }
            isRequest = false;
            values = new Serializer(answer["result"], true);
        }

        private string Compose()
        {
            JObject json = new JObject { ["id"] = id ?? JValue.CreateNull() };
            JObject result = values.Data as JObject;
            if (isRequest)
            {
                json["method"] = method;
                json["params"] = values.Data;
            }
            else if (!wrapResult && result?.Count <= 1)
            {
                json["result"] = result.Count == 0 ? JValue.CreateNull() : ((JProperty)result.First).Value; // Bare.
            }
            else
            {
                json["result"] = values.Data;
            }
            return json.ToString(Formatting.None);
        }

        private static JToken Parse(string text)
        {
            using (JsonTextReader reader = new JsonTextReader(new StringReader(text ?? "")))
            {
                reader.DateParseHandling = DateParseHandling.None; // Strings stay strings.
                return JToken.ReadFrom(reader);
            }
        }
    }

    public class JsonMessage : Message
    {
        public JsonMessage()
        {
            wrapResult = false;
        }

        /// <summary>true: the result is an object of named values; false: the bare value.</summary>
        public bool WrapResult
        {
            get => wrapResult;
            set => wrapResult = value;
        }

        /// <summary>Kept as set: there are no sessions here, the server echoes each request's id.</summary>
        public bool SessionIdAsId { get; set; }

        /// <summary>true: an error answer carries the exception's message, else a generic one.</summary>
        public bool SendExtendedException
        {
            get => sendExtendedException;
            set => sendExtendedException = value;
        }
    }

    /// <summary>Stands in for the SOAP format with the JSON wire format (wrapped results).</summary>
    public class SoapMessage : Message
    {
    }

    /// <summary>Stands in for the binary format with the JSON wire format (wrapped results).</summary>
    public class BinMessage : Message
    {
    }

    /// <summary>Reads and writes the named values of a message or a ComplexType.</summary>
    public class Serializer
    {
        private readonly bool acceptBare;

        /// <param name="acceptBare">Reading an answer: a name not found means the bare result.</param>
        internal Serializer(JToken data, bool acceptBare)
        {
            Data = data;
            this.acceptBare = acceptBare;
        }

        internal JToken Data { get; private set; }

        public bool RecordStrictOrder => true;

        public Guid ReadGuid(string name) => (Guid)Read(name, typeof(Guid));

        public string ReadAnsiString(string name) => (string)Read(name, typeof(string));

        public string ReadUtf8String(string name) => (string)Read(name, typeof(string));

        public bool ReadBoolean(string name) => (bool)Read(name, typeof(bool));

        public void WriteGuid(string name, Guid value) => Write(name, value);

        public void WriteAnsiString(string name, string value) => Write(name, value);

        public void WriteUtf8String(string name, string value) => Write(name, value);

        public void WriteBoolean(string name, bool value) => Write(name, value);

        internal object Read(string name, Type type)
        {
            JToken value = null;
            if (!(Data is JObject fields && fields.TryGetValue(name, out value)) && acceptBare)
            {
                value = Data;
            }
            return FromToken(value, type);
        }

        internal void Write(string name, object value)
        {
            JObject fields = Data as JObject ?? throw new InvalidOperationException("Nothing to write to.");
            fields[name] = ToToken(value);
        }

        private static JToken ToToken(object value)
        {
            if (value == null)
            {
                return JValue.CreateNull();
            }
            if (value is ComplexType complex)
            {
                JObject fields = new JObject();
                complex.WriteComplex(new Serializer(fields, false));
                return fields;
            }
            if (value is Array array)
            {
                JArray items = new JArray();
                foreach (object item in array)
                {
                    items.Add(ToToken(item));
                }
                return items;
            }
            return JToken.FromObject(value);
        }

        private static object FromToken(JToken token, Type type)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }
            if (type.IsArray)
            {
                JArray items = token as JArray ?? throw new FormatException("A JSON array was expected.");
                Array array = Array.CreateInstance(type.GetElementType(), items.Count);
                for (int i = 0; i < items.Count; i++)
                {
                    array.SetValue(FromToken(items[i], type.GetElementType()), i);
                }
                return array;
            }
            if (typeof(ComplexType).IsAssignableFrom(type))
            {
                RemotableAttribute remotable = (RemotableAttribute)Attribute.GetCustomAttribute(type, typeof(RemotableAttribute));
                ComplexType complex = remotable?.ActivatorClass != null
                    ? (ComplexType)((ITypeActivator)Activator.CreateInstance(remotable.ActivatorClass)).CreateInstance()
                    : (ComplexType)Activator.CreateInstance(type);
                complex.ReadComplex(new Serializer(token, false));
                return complex;
            }
            return token.ToObject(type);
        }
    }
}
