/*
 * Declares the writing side of the JSON layer. IJSonWriter is a single stateful writer: it merges
 * the array-item and object-item method sets and adds Begin/End calls that must come in matching
 * pairs. JSonWriterTokenType counts Nothing 0, Object 1, Array 2 and MemberValue 3. On an
 * IJSonWriterItem reference, C# overload rules send a string argument to Write(IEnumerable),
 * because string implements IEnumerable, and send a Dictionary to Write(IDictionary). A null
 * literal does not compile, since IDictionary and IJSonWritable are equally specific.
 */
using System;
using System.Collections;

namespace CodeTitans.JSon
{
    /// <summary>
    /// JSon Writer token type. Please note that Write[Object|Array]{Begin|End} method calls
    /// should always come in pairs.
    /// </summary>
    public enum JSonWriterTokenType
    {
        /// <summary>
        /// Nothing has been written
        /// </summary>
        Nothing = 0,

        /// <summary>
        /// WriteObjectBegin() has been called
        /// </summary>
        Object,

        /// <summary>
        /// WriteArrayBegin() has been called
        /// </summary>
        Array,

        /// <summary>
        /// WriteMemberValue() has been called
        /// </summary>
        MemberValue
    }

    /// <summary>
    /// IJSonWriterItem interface provides common methods that are available for both
    /// array and object items.
    /// </summary>
    public interface IJSonWriterItem : IDisposable
    {
        /// <summary>
        /// Assigns new JSON Object item to current method item as a value.
        /// If current item is type of a list (array), no name will be written for this new JSON object item.
        /// If current item is type of a dictionary (object), name (property) will be assigned to this new object item.
        /// </summary>
        /// <returns></returns>
        IJSonWriterObjectItem WriteObject();

        /// <summary>
        /// Executes method WriteMemberName(name) then calls WriteObject()
        /// </summary>
        /// <param name="name">Dictionary item name for the JSON object item</param>
        /// <returns></returns>
        IJSonWriterObjectItem WriteObject(string name);
        
        /// <summary>
        /// Assigns empty JSON array item to current method item as a value.
        /// If current item is type of a list (array), no name will be written for this new JSON array item.
        /// If current item is type of a dictionary (object), name (property) will be assigned to this new object item.
        /// </summary>
        /// <returns></returns>
        IJSonWriterArrayItem WriteArray();

        /// <summary>
        /// Executes method WriteMemberName(name) then calls WriteArray()
        /// </summary>
        /// <param name="name">Dictionary item name for the JSON array item</param>
        /// <returns></returns>
        IJSonWriterArrayItem WriteArray(string name);

        /// <summary>
        /// Assigns .Net array/list to current method item as a value.
        /// If current item is type of a list (array), no name will be written for this new value.
        /// If current item is type of a dictionary (object), name (property) will be assigned for this new value.
        /// </summary>
        /// <returns></returns>
        void Write(IEnumerable array); // .net array/list

        /// <summary>
        /// Assigns .Net dictionary (IDictionary) with key/value pairs to current method item as a value.
        /// If current item is type of a list (array), no name will be written for this new value.
        /// If current item is type of a dictionary (object), name (property) will be assigned for this new value.
        /// </summary>
        /// <returns></returns>
        void Write(IDictionary dictionary);

        /// <summary>
        /// Reads value from a class that implements IJSonWritable interface. 
        /// The value is them added to the current method item.
        /// If current item is type of a list (array), no name will be written for this new value.
        /// If current item is type of a dictionary (object), name (property) will be assigned for this new value.
        /// </summary>
        /// <returns></returns>
        void Write(IJSonWritable o); // IJSonWritable serializable object

        /// <summary>
        /// Converts a value passed into this method to its equivalent JSON notation.
        /// If current item is type of a list (array), no name will be written for this new value.
        /// If current item is type of a dictionary (object), name (property) will be assigned for this new value.
        /// </summary>
        /// <returns></returns>
        void Write(object o); // basic type, generic dictionary or generic list
    }

    /// <summary>
    /// IJSonWriterObjectItem interface provides methods/properties for all
    /// JSON object items. It is basically derived from IJSonWriterItem interface
    /// and adds special methods for JSON object item.
    /// 
    /// Developer must follow following rules for IJSonWriterObjectItem interface:
    /// <ul>
    ///     <li>
    ///     If WriteMemberName() method is not executed AFTER object has been created
    ///     and BEFORE any methods Write' have been called, JSONWrite method must throw 
    ///     an exception.
    ///     </li>
    ///     <li>
    ///     WriteObject[name]() and WriteArray[name]() call are equivalent of
    ///     WriteMemberName(name) and WriteObject/Array().
    ///     </li>
    ///     <li>
    ///     All Write[name] methods are equivalent of WriteMemberName(name) and Write([value], 
    ///     except WriteObject[name]() and WriteArray[name]().
    ///     </li>
    /// </ul>
    /// </summary>
    public interface IJSonWriterObjectItem : IJSonWriterItem
    {
        /// <summary>
        /// Writes JSON null value as a specified member name for this JSON object item.
        /// </summary>
        /// <param name="name">JSON object member name.</param>
        void WriteMember(string name, DBNull value);
        
        /// <summary>
        /// Writes usign JSON string notation and assigns a specified member name for this JSON object item.
        /// </summary>
        /// <param name="name">JSON object member name.</param>
        void WriteMember(string name, string value);

        /// <summary>
        /// Writes usign JSON string notation and assigns a specified member name for this JSON object item.
        /// </summary>
        /// <param name="name">JSON object member name.</param>
        void WriteMember(string name, int value);

        /// <summary>
        /// Writes usign JSON string notation and assigns a specified member name for this JSON object item.
        /// </summary>
        /// <param name="name">JSON object member name.</param>
        void WriteMember(string name, long value);

        /// <summary>
        /// Writes usign JSON string notation and assigns a specified member name for this JSON object item.
        /// </summary>
        /// <param name="name">JSON object member name.</param>
        void WriteMember(string name, float value);

        /// <summary>
        /// Writes usign JSON string notation and assigns a specified member name for this JSON object item.
        /// </summary>
        /// <param name="name">JSON object member name.</param>
        void WriteMember(string name, double value);

        /// <summary>
        /// Writes usign JSON string notation and assigns a specified member name for this JSON object item.
        /// </summary>
        /// <param name="name">JSON object member name.</param>
        void WriteMember(string name, DateTime value);

        /// <summary>
        /// Writes usign JSON string notation and assigns a specified member name for this JSON object item.
        /// </summary>
        /// <param name="name">JSON object member name.</param>
        void WriteMember(string name, TimeSpan value);

        /// <summary>
        /// Writes usign JSON string notation and assigns a specified member name for this JSON object item.
        /// </summary>
        /// <param name="name">JSON object member name.</param>
        void WriteMember(string name, bool value);

        /// <summary>
        /// Writes usign JSON string notation and assigns a specified member name for this JSON object item.
        /// </summary>
        /// <param name="name">JSON object member name.</param>
        void WriteMember(string name, Guid value);

        /// <summary>
        /// Writes JSON null value as a specified member name for this JSON object item.
        /// </summary>
        /// <param name="name">JSON object member name.</param>
        void WriteMemberNull(string name);

        /// <summary>
        /// Assigns a specified member name for this JSON object item.
        /// </summary>
        /// <param name="name">JSON object member name.</param>
        void WriteMember(string name);
    }

    /// <summary>
    /// IJSonWriterArrayItem interface provides methods/properties for all
    /// JSON array items. It is basically derived from IJSonWriterItem interface
    /// and adds special methods for JSON array item.
    /// </summary>
    public interface IJSonWriterArrayItem : IJSonWriterItem
    {
        /// <summary>
        /// Writes JSON null to the JSON output
        /// </summary>
        void WriteValue(DBNull value);

        /// <summary>
        /// Writes string in quoted form according to JSON notation
        /// </summary>
        /// <param name="value">Value to be written.</param>
        void WriteValue(string value);

        /// <summary>
        /// Writes int in unquoted form according to JSON notation
        /// </summary>
        /// <param name="value">Value to be written.</param>
        void WriteValue(int value);

        /// <summary>
        /// Writes long in unquoted form according to JSON notation
        /// </summary>
        /// <param name="value">Value to be written.</param>
        void WriteValue(long value);

        /// <summary>
        /// Writes float in unquoted form according to JSON notation
        /// </summary>
        /// <param name="value">Value to be written.</param>
        void WriteValue(float value);

        /// <summary>
        /// Writes double in unquoted form according to JSON notation
        /// </summary>
        /// <param name="value">Value to be written.</param>
        void WriteValue(double value);

        /// <summary>
        /// Writes datetime in quoted form according to ISO8601 sortable pattern.
        /// </summary>
        /// <param name="value">Value to be written.</param>
        void WriteValue(DateTime value);

        /// <summary>
        /// Writes timespan in quoted form according to ISO8601 sortable pattern.
        /// </summary>
        /// <param name="value">Value to be written.</param>
        void WriteValue(TimeSpan value);

        /// <summary>
        /// Writes boolean in unquoted form according to JSON notation
        /// </summary>
        /// <param name="value">Value to be written.</param>
        void WriteValue(bool value);

        /// <summary>
        /// Writes guid in quoted form
        /// </summary>
        /// <param name="value">Value to be written.</param>
        void WriteValue(Guid value);

        /// <summary>
        /// Writes JSON null to the JSON output 
        /// </summary>
        void WriteValueNull();
    }

    /// <summary>
    /// IJSonWriter interface provides following methods:
    /// <ul>
    ///     <li>Methods to initiate creation of an JSON object or array</li>
    ///     <li>Methods to output primitive JSON types such as strings, bool values, etc.</li>
    ///     <li>Methods to output pairs: member name and member value for JSON objects</li>
    /// </ul>
    /// <remarks>
    /// Typical use case is to have JSON notation generated in as simple way as possible. For example:
    /// <code>
    /// using (IJSonWriter json = JSonFactory.CreateWriter(textWriter))
    /// {
    ///     json.WriteObjectBegin();
    ///     json.WriteMemberName("key-1");
    ///     json.WriteValue("value of key-1");
    ///     json.WriteMemberName("key-2");
    ///     json.WriteValue(null);
    ///     json.WriteMemberName("key-3");
    ///     json.WriteValue(123.456);
    ///     json.WriteMemberName("key-4");
    ///     json.WriteValue(true);
    ///     json.WriteMemberName("key-5");
    ///     json.WriteArrayBegin();
    ///         json.WriteValue(1);
    ///         json.WriteValue(2);
    ///         json.WriteValue(DateTime.Now);
    ///     json.WriteArrayEnd();
    ///     json.WriteObjectEnd();
    /// }
    /// </code>
    /// </remarks>
    /// <remarks>
    /// Write methods must follow these rules:
    /// <ul>
    ///     <li>You must execute first WriteObjectBegin() or WriteArrayBegin()</li>
    ///     <li>
    ///         For each JSON object within JSON stream you must execute 
    ///         WriteObjectBegin() and WriteObjectEnd() methods.
    ///     </li>
    ///     <li>
    ///         For each JSON array within JSON stream you must execute 
    ///         WriteArrayBegin() and WriteArrayEnd() methods.
    ///     </li>
    ///     <li>
    ///         For each name:value (member) JSON pair you must execute 
    ///         WriteMemberName() and one of Write<type> methods with value for that key.
    ///     </li>
    /// </ul>
    /// </remarks>
    /// </summary>
    public interface IJSonWriter : IJSonWriterArrayItem, IJSonWriterObjectItem, IDisposable
    {
        /// <summary>
        /// Returns TRUE if written structure is valid. Returns FALSE is written structure is incomplete.
        /// </summary>
        bool IsValid
        {
            // For example, WriteObjectBegin, WriteArrayBegin, WriteArrayEnd leaves the object
            // open, so IsValid is false until WriteObjectEnd follows. IDisposable reaches
            // IJSonWriter both directly and through IJSonWriterItem, and one Dispose method
            // satisfies both.
            get;
        }

        /// <summary>
        /// Writes an opening brace for JSON object.
        /// </summary>
        void WriteObjectBegin(); // write '{'

        /// <summary>
        /// Writes a closing brace for JSON object.
        /// </summary>
        void WriteObjectEnd(); // write '}'

        /// <summary>
        /// Writes an oppening bracket for JSON array.
        /// </summary>
        void WriteArrayBegin(); // write '['

        /// <summary>
        /// Writes a closing bracket for JSON array.
        /// </summary>
        void WriteArrayEnd(); // write ']'

        /// <summary>
        /// Closes writer object. No writing methods can be executed after this method is called.
        /// </summary>
        void Close();
    }
}
