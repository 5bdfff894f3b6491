using System.IO;

namespace CodeTitans.JSon
{
    /// <summary>
    /// IJSonReader interface defines basic methods for reading JSON objects/notation
    /// </summary>
    public interface IJSonReader
    {
        /// <summary>
        /// Reads an object from JSON input
        /// </summary>
        /// <param name="input">Input stream object</param>
        /// <returns>Returns object of basic type such as object, array, bool, string or numeric type.</returns>
        /// <remarks>Returned object can be cast to string, long, bool, double, KeyValuePair, object[] or 
        /// List item depending on the notation read from the input stream.</remarks>
        object Read(TextReader input);

        /// <summary>
        /// Reads an object from JSON input
        /// </summary>
        /// <param name="input">Input string.</param>
        /// <returns>Returns object of basic type such as object, array, bool, string or numeric type.</returns>
        /// <remarks>Returned object can be cast to string, long, bool, double, KeyValuePair, object[] or 
        /// List item depending on the notation read from the input stream.</remarks>
        /// <remarks>Please note that implementation must be aware that input string might be binary data 
        /// as an array of bytes.</remarks>
        object Read(string input);

        /// <summary>
        /// Reads an object from JSON input
        /// </summary>
        /// <param name="input">Input stream object</param>
        /// <returns>Returns JSON object that allows for easy access to all peices within JSON stream.</returns>
        IJSonObject ReadAsJSonObject(TextReader input);


        /// <summary>
        /// Reads an object from JSON input
        /// </summary>
        /// <param name="input">Input string.</param>
        /// <returns>Returns JSON object that allows for easy access to all peices within JSON stream.</returns>
        /// <remarks>Please note that implementation must be aware that input string might be binary data 
        /// as an array of bytes.</remarks>
        IJSonObject ReadAsJSonObject(string input);
    }
}
