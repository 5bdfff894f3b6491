/*
 * Stand-in for the outside library CodeTitans.JSon: the JSON writer behind the vendored IJSonWriter
 * interface, writing through the served Newtonsoft.Json. ToString gives the text written so far. This code
 * calls the Begin/End pairs and WriteMember(name, string); the other members are one-line pass-throughs.
 */
using System;
using System.Collections;
using System.IO;
using Newtonsoft.Json;

namespace CodeTitans.JSon
{
    public class JSonWriter : IJSonWriter
    {
        private readonly StringWriter mOutput = new StringWriter();
        private readonly JsonTextWriter mWriter;

        public JSonWriter()
        {
            mWriter = new JsonTextWriter(mOutput);
        }

        public override string ToString()
        {
            mWriter.Flush();
            return mOutput.ToString();
        }

        public bool IsValid { get { return mWriter.WriteState == WriteState.Start || mWriter.WriteState == WriteState.Closed; } }

        public void WriteObjectBegin() { mWriter.WriteStartObject(); }

        public void WriteObjectEnd() { mWriter.WriteEndObject(); }

        public void WriteArrayBegin() { mWriter.WriteStartArray(); }

        public void WriteArrayEnd() { mWriter.WriteEndArray(); }

        public void WriteMember(string name, string value) { mWriter.WritePropertyName(name); mWriter.WriteValue(value); }

        public void Close() { mWriter.Close(); }

        public void Dispose() { Close(); }

        // The members below are not called by this code.
        public void WriteMember(string name, DBNull value) { WriteMemberNull(name); }
        public void WriteMember(string name, int value) { mWriter.WritePropertyName(name); mWriter.WriteValue(value); }
        public void WriteMember(string name, long value) { mWriter.WritePropertyName(name); mWriter.WriteValue(value); }
        public void WriteMember(string name, float value) { mWriter.WritePropertyName(name); mWriter.WriteValue(value); }
        public void WriteMember(string name, double value) { mWriter.WritePropertyName(name); mWriter.WriteValue(value); }
        public void WriteMember(string name, DateTime value) { mWriter.WritePropertyName(name); mWriter.WriteValue(value); }
        public void WriteMember(string name, TimeSpan value) { mWriter.WritePropertyName(name); mWriter.WriteValue(value); }
        public void WriteMember(string name, bool value) { mWriter.WritePropertyName(name); mWriter.WriteValue(value); }
        public void WriteMember(string name, Guid value) { mWriter.WritePropertyName(name); mWriter.WriteValue(value); }
        public void WriteMemberNull(string name) { mWriter.WritePropertyName(name); mWriter.WriteNull(); }
        public void WriteMember(string name) { mWriter.WritePropertyName(name); }
        public void WriteValue(DBNull value) { mWriter.WriteNull(); }
        public void WriteValue(string value) { mWriter.WriteValue(value); }
        public void WriteValue(int value) { mWriter.WriteValue(value); }
        public void WriteValue(long value) { mWriter.WriteValue(value); }
        public void WriteValue(float value) { mWriter.WriteValue(value); }
        public void WriteValue(double value) { mWriter.WriteValue(value); }
        public void WriteValue(DateTime value) { mWriter.WriteValue(value); }
        public void WriteValue(TimeSpan value) { mWriter.WriteValue(value); }
        public void WriteValue(bool value) { mWriter.WriteValue(value); }
        public void WriteValue(Guid value) { mWriter.WriteValue(value); }
        public void WriteValueNull() { mWriter.WriteNull(); }
        public IJSonWriterObjectItem WriteObject() { throw new NotSupportedException(); }
        public IJSonWriterObjectItem WriteObject(string name) { throw new NotSupportedException(); }
        public IJSonWriterArrayItem WriteArray() { throw new NotSupportedException(); }
        public IJSonWriterArrayItem WriteArray(string name) { throw new NotSupportedException(); }
        public void Write(IEnumerable array) { new JsonSerializer().Serialize(mWriter, array); }
        public void Write(IDictionary dictionary) { new JsonSerializer().Serialize(mWriter, dictionary); }
        public void Write(IJSonWritable o) { o.Write(this); }
        public void Write(object o) { new JsonSerializer().Serialize(mWriter, o); }
    }
}
