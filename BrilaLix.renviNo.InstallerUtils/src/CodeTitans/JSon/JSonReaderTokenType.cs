/*
 * Names the token kinds a JSON reader reports. Unknown is 0, so a default-initialized token type
 * reads as Unknown.
 */
namespace CodeTitans.JSon
{
    /// <summary>
    /// Type of a token read from JSON input.
    /// </summary>
    internal enum JSonReaderTokenType
    {
        Unknown = 0,
        ObjectStart = 1,
        ObjectEnd = 2,
        ArrayStart = 3,
        ArrayEnd = 4,
        String = 5,
        Number = 6,
        Comma = 7,
        Colon = 8,
        Keyword = 9,
        EndOfText = 10
    }
}
