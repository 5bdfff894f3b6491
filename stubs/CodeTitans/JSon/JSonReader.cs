/*
 * Stand-in for the outside library CodeTitans.JSon (not served by any registry here): the JSON reader
 * behind the vendored IJSonReader interface, parsing through the served Newtonsoft.Json. Text that is not
 * one well-formed JSON value throws.
 */
using System.IO;
using Newtonsoft.Json.Linq;

namespace CodeTitans.JSon
{
    public class JSonReader : IJSonReader
    {
        public object Read(TextReader input) { return Read(input.ReadToEnd()); }

        public object Read(string input) { return JSonObject.ToPlainValue(JToken.Parse(input)); }

        public IJSonObject ReadAsJSonObject(TextReader input) { return ReadAsJSonObject(input.ReadToEnd()); }

        public IJSonObject ReadAsJSonObject(string input)
        {
            return new JSonObject(JToken.Parse(input));
        }
    }

    /// <summary>
    /// Unused by this code; declared because the vendored IObjectFactory names it.
    /// </summary>
    internal sealed class TokenDataString
    {
    }
}
