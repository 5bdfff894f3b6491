/*
 * Stand-in for the outside library CodeTitans.JSon: one parsed JSON value (object, array or basic value)
 * behind the vendored IJSonObject interface, over a Newtonsoft.Json token. The members this code reads are
 * StringValue, Length and the two indexers; a missing member or index throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CodeTitans.JSon
{
    internal class JSonObject : IJSonObject
    {
        private readonly JToken mToken;

        public JSonObject(JToken token)
        {
            mToken = token;
        }

        internal static object ToPlainValue(JToken token)
        {
            JValue value = token as JValue;
            return value != null ? value.Value : (object)token.ToString(Formatting.None);
        }

        public string StringValue
        {
            get
            {
                if (mToken.Type == JTokenType.Boolean)
                {
                    return (bool)mToken ? "true" : "false";
                }
                JValue value = mToken as JValue;
                if (value == null)
                {
                    return mToken.ToString(Formatting.None);
                }
                return value.Value == null ? null : Convert.ToString(value.Value, CultureInfo.InvariantCulture);
            }
        }

        public int Length { get { return ((JArray)mToken).Count; } }

        public IJSonObject this[int index] { get { return new JSonObject(((JArray)mToken)[index]); } }

        public IJSonObject this[string name]
        {
            get
            {
                JToken member = ((JObject)mToken)[name];
                if (member == null)
                {
                    throw new KeyNotFoundException("No member " + name);
                }
                return new JSonObject(member);
            }
        }

        // The members below are not called by this code.
        public int Int32Value { get { return mToken.Value<int>(); } }
        public uint UInt32Value { get { return mToken.Value<uint>(); } }
        public long Int64Value { get { return mToken.Value<long>(); } }
        public ulong UInt64Value { get { return mToken.Value<ulong>(); } }
        public float SingleValue { get { return mToken.Value<float>(); } }
        public double DoubleValue { get { return mToken.Value<double>(); } }
        public DateTime DateTimeValue { get { return mToken.Value<DateTime>(); } }
        public TimeSpan TimeSpanValue { get { return mToken.Value<TimeSpan>(); } }
        public bool BooleanValue { get { return mToken.Value<bool>(); } }
        public Guid GuidValue { get { return mToken.Value<Guid>(); } }
        public bool IsNull { get { return mToken.Type == JTokenType.Null; } }
        public bool IsTrue { get { return mToken.Type == JTokenType.Boolean && (bool)mToken; } }
        public bool IsFalse { get { return mToken.Type == JTokenType.Boolean && !(bool)mToken; } }
        public bool IsEnumerable { get { return mToken is JContainer; } }
        public object ObjectValue { get { return ToPlainValue(mToken); } }
        public object ToValue(Type type) { return mToken.ToObject(type); }
        public T ToObjectValue<T>() { return mToken.ToObject<T>(); }
        public IEnumerable<IJSonObject> ArrayItems { get { return mToken.Children().Select(t => (IJSonObject)new JSonObject(t)); } }
        public int Count { get { return ((JObject)mToken).Count; } }
        public IJSonObject this[string name, IJSonObject defaultValue] { get { return Contains(name) ? this[name] : defaultValue; } }
        public IJSonObject this[string name, string defaultValue] { get { return Or(name, defaultValue); } }
        public IJSonObject this[string name, string defaultValue, bool asJSonSerializedObject] { get { return Or(name, defaultValue); } }
        public IJSonObject this[string name, int defaultValue] { get { return Or(name, defaultValue); } }
        public IJSonObject this[string name, long defaultValue] { get { return Or(name, defaultValue); } }
        public IJSonObject this[string name, float defaultValue] { get { return Or(name, defaultValue); } }
        public IJSonObject this[string name, double defaultValue] { get { return Or(name, defaultValue); } }
        public IJSonObject this[string name, DateTime defaultValue] { get { return Or(name, defaultValue); } }
        public IJSonObject this[string name, TimeSpan defaultValue] { get { return Or(name, defaultValue.ToString()); } }
        public IJSonObject this[string name, Guid defaultValue] { get { return Or(name, defaultValue); } }
        public IJSonObject this[string name, bool defaultValue] { get { return Or(name, defaultValue); } }
        public bool Contains(string name) { return mToken is JObject && ((JObject)mToken)[name] != null; }
        public ICollection<string> Names { get { return ((JObject)mToken).Properties().Select(p => p.Name).ToList(); } }
        public IEnumerable<KeyValuePair<string, IJSonObject>> ObjectItems { get { return Names.Select(n => new KeyValuePair<string, IJSonObject>(n, this[n])); } }

        private IJSonObject Or(string name, object defaultValue)
        {
            return Contains(name) ? this[name] : new JSonObject(new JValue(defaultValue));
        }
    }
}
