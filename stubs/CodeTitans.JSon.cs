// Stand-in for the CodeTitans JSON library: the members the installer calls. Parsing and string
// escaping are handed to the framework's JavaScriptSerializer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Web.Script.Serialization;

namespace CodeTitans.JSon
{
    public interface IJSonObject
    {
        IJSonObject this[string name] { get; }
        IJSonObject this[int index] { get; }
        int Length { get; }
        string StringValue { get; }
        int Int32Value { get; }
    }

    public interface IJSonWriter
    {
        void WriteArrayBegin();
        void WriteArrayEnd();
        void WriteObjectBegin();
        void WriteObjectEnd();
        void WriteMember(string name, string value);
        void WriteMember(string name, int value);
    }

    public class JSonReader
    {
        public IJSonObject ReadAsJSonObject(string input)
        {
            return new JSonObject(new JavaScriptSerializer().DeserializeObject(input));
        }

        private class JSonObject : IJSonObject
        {
            private object mValue;

            public JSonObject(object value)
            {
                mValue = value;
            }

            // A missing member throws KeyNotFoundException.
            public IJSonObject this[string name]
            {
                get { return new JSonObject(((IDictionary<string, object>)mValue)[name]); }
            }

            public IJSonObject this[int index]
            {
                get { return new JSonObject(((object[])mValue)[index]); }
            }

            public int Length
            {
                get
                {
                    object[] array = mValue as object[];
                    return array != null ? array.Length : ((IDictionary<string, object>)mValue).Count;
                }
            }

            public string StringValue
            {
                get { return Convert.ToString(mValue, CultureInfo.InvariantCulture); }
            }

            public int Int32Value
            {
                get { return Convert.ToInt32(mValue, CultureInfo.InvariantCulture); }
            }
        }
    }

    public class JSonWriter : IJSonWriter
    {
        private static JavaScriptSerializer sSerializer = new JavaScriptSerializer();
        private StringBuilder mOutput = new StringBuilder();
        // True right after a '[' or '{': the next item takes no comma.
        private bool mFirst = true;

        public void WriteArrayBegin() { Open('['); }
        public void WriteArrayEnd() { Close(']'); }
        public void WriteObjectBegin() { Open('{'); }
        public void WriteObjectEnd() { Close('}'); }
        public void WriteMember(string name, string value) { Member(name, value); }
        public void WriteMember(string name, int value) { Member(name, value); }

        public override string ToString()
        {
            return mOutput.ToString();
        }

        private void Open(char bracket)
        {
            Separate();
            mOutput.Append(bracket);
            mFirst = true;
        }

        private void Close(char bracket)
        {
            mOutput.Append(bracket);
            mFirst = false;
        }

        private void Member(string name, object value)
        {
            Separate();
            mOutput.Append(sSerializer.Serialize(name)).Append(':').Append(sSerializer.Serialize(value));
        }

        private void Separate()
        {
            if (!mFirst)
            {
                mOutput.Append(',');
            }
            mFirst = false;
        }
    }
}
