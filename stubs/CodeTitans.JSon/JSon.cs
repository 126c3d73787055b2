// Stand-in for the CodeTitans.JSon library, which no package registry here serves: only the
// members DeployUtils.MergeJson and DeployUtils.App call. Parsing and writing are handed on to
// Newtonsoft.Json.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CodeTitans.JSon
{
    public interface IJSonObject
    {
        int Length { get; }
        IJSonObject this[int index] { get; }

        /// <summary>
        /// Throws KeyNotFoundException when the object has no such member.
        /// </summary>
        IJSonObject this[string name] { get; }
        string StringValue { get; }
    }

    public interface IJSonWriter
    {
        void WriteArrayBegin();
        void WriteArrayEnd();
        void WriteObjectBegin();
        void WriteObjectEnd();
        void WriteMember(string name, string value);
    }

    public class JSonReader
    {
        public IJSonObject ReadAsJSonObject(string input)
        {
            return new JSonObject(JToken.Parse(input));
        }

        private class JSonObject : IJSonObject
        {
            private readonly JToken mToken;

            public JSonObject(JToken token)
            {
                mToken = token;
            }

            public int Length
            {
                get { return mToken is JContainer ? ((JContainer)mToken).Count : 0; }
            }

            public IJSonObject this[int index]
            {
                get { return new JSonObject(((JArray)mToken)[index]); }
            }

            public IJSonObject this[string name]
            {
                get
                {
                    JToken value = ((JObject)mToken)[name];
                    if (value == null)
                    {
                        throw new KeyNotFoundException("No member " + name);
                    }
                    return new JSonObject(value);
                }
            }

            public string StringValue
            {
                get { return mToken.Type == JTokenType.Null ? null : mToken.ToString(); }
            }
        }
    }

    public class JSonWriter : IJSonWriter
    {
        private readonly StringWriter mText = new StringWriter();
        private readonly JsonTextWriter mWriter;

        public JSonWriter()
        {
            mWriter = new JsonTextWriter(mText);
        }

        public void WriteArrayBegin()
        {
            mWriter.WriteStartArray();
        }

        public void WriteArrayEnd()
        {
            mWriter.WriteEndArray();
        }

        public void WriteObjectBegin()
        {
            mWriter.WriteStartObject();
        }

        public void WriteObjectEnd()
        {
            mWriter.WriteEndObject();
        }

        public void WriteMember(string name, string value)
        {
            mWriter.WritePropertyName(name);
            mWriter.WriteValue(value);
        }

        public override string ToString()
        {
            mWriter.Flush();
            return mText.ToString();
        }
    }
}
