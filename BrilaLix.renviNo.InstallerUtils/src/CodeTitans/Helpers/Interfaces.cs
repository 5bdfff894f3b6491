/*
 * Declares the status codes that string helper routines return and the IStringReader cursor
 * abstraction that TokenReader reads characters through. Neither type has an access modifier, so
 * both are internal to the assembly.
 */
using System.Text;

namespace CodeTitans.Helpers
{
    /// <summary>
    /// SringHelper return values
    /// </summary>
    enum StringHelperStatusCode
    {
        /// <summary>
        /// Success is the only zero member, so default(StringHelperStatusCode) means Success.
        /// </summary>
        Success = 0,
        /// <summary>
        /// Members after Success take implicit values, so UnexpectedEoF is 1 and TooLongEscapedChar
        /// is 5. Inserting a member in the middle renumbers every member after it.
        /// </summary>
        UnexpectedEoF,
        UnexpectedNewLine,
        UnknownEscapedChar,
        TooShortEscapedChar,
        TooLongEscapedChar
    }

    #region IStringReader interface

    /// <summary>
    /// IStringReader interface provides abstraction for the classes that implements
    /// support for reading characters from the specified input stream or string/StringBuilder.
    /// It is used by TokenReader class to read stream or string and provide tokens.
    /// In general you might wand to implement this interface to provide a read access to 
    /// non-standard string-like objects.
    /// </summary>
    interface IStringReader
    {
        /// <summary>
        /// Moves cursor to the next character from the underlying data source and returns it.
        /// If cursor has reached the end of the data source, EndOfTextChar (0xFFFF) character is returned.
        /// </summary>
        /// <returns>Returns next character. EndOfTextChar (0xFFFF) might be retuned when cursor reached 
        /// the end of the underlying data source.</returns>
        char ReadNext();
        
        /// <summary>
        /// Returns character pointed by the current cursor position.
        /// </summary>
        char CurrentChar { get; }

        /// <summary>
        /// Returns TRUE if string content is empty or null. Returns FALSE otherwise.
        /// </summary>
        bool IsEmpty { get; }

        /// <summary>
        /// Returns TRUE if the cursor has reached the end of the underlying data source.
        /// </summary>
        bool IsEof { get; }

        /// <summary>
        /// Returns line number indicated by the current cursor position in the underlying data source.
        /// </summary>
        int Line { get; }

        /// <summary>
        /// Returns character offset in the line indicated by the current cursor position in the underlying data source.
        /// </summary>
        int LineOffset { get; }
    }
    #endregion
}
