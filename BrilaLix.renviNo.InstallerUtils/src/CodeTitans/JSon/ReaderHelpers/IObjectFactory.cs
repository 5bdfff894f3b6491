using System;
using System.Collections.Generic;

namespace CodeTitans.JSon.ReaderHelpers
{
    /// <summary>
    /// ObjectFactory interface provides methods that JsonParser uses to create result.
    /// JsonParser may create an array, object and keyword tokens and it uses members
    /// of this interface class for that purpose.
    /// In case you want to modify the way data is bound to your preferred data presentation
    /// you may create your implementation based on this interface.
    /// </summary>
    /// <remarks>
    /// Please do not forget to modify DataParser classes is case you make changed to the ObjectFactory.
    /// </remarks>
    internal interface IObjectFactory
    {
        /// <summary>
        /// Returns array representation of data passed as a List of generic objects
        /// </summary>
        /// <param name="data">Array of items (List<object>)</param>
        /// <returns>Implementation that creates special list/array object should return this special object. 
        /// Simple implementation returns data passed directly as the input parameter.</returns>
        object CreateArray(List<object> data);
        
        /// <summary>
        /// Returns object representation of data passed as a Dictionary of string keys and generic object values
        /// </summary>
        /// <param name="data">Array of items (Dictionary<string, object>)</param>
        /// <returns>Implementation that creates special dictionary object should return this special object. 
        /// Simple implementation returns data passed directly as the input parameter</returns>
        object CreateObject(Dictionary<string, object> data);

        /// <summary>
        /// Returns keyword representation (null, true and false)
        /// </summary>
        /// <param name="keyword">Keyword</param>
        /// <returns>Implementation that creates special keyword value representation may return custom object. 
        /// Simple implementation returns TokenDataString data that represents keyword string.</returns>
        object CreateKeyword(TokenDataString keyword);
        
        /// <summary>
        /// Returns string representation
        /// </summary>
        /// <param name="data">Item's data (string)</param>
        /// <returns>Implementation that creates special string representation just return data. Simple 
        /// implementation returns data passed directly as the input parameter.</returns>
        object CreateString(string data);

        /// <summary>
        /// Returns number that represents signed string value 
        /// </summary>
        /// <param name="data">Signed number i.e. [-]{digits}. Any fractional modifiers will convert object to double.</param>
        /// <returns>Returns data parameter metadata boxed in a proper standard data type.</returns>
        object CreateDecimal(long data);

        /// <summary>
        /// Returns number that represents unsigned string value
        /// </summary>
        /// <param name="data">Unsigned number i.e. {digits}. Any fractional modifiers will convert object to double.</param>
        /// <returns>Returns data parameter metadata boxed in a proper standard data type.</returns>
        object CreateDecimal(ulong data);
        
        /// <summary>
        /// Returns floating point number
        /// </summary>
        /// <param name="data">Floating point number</param>
        /// <returns>Returns data parameter metadata boxed in a proper standard data type.</returns>
        object CreateDecimal(double data);
    }
}
