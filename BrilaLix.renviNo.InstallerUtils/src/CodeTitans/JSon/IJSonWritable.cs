/*
 * Declares how a class serializes itself by issuing calls on an IJSonWriter.
 */
namespace CodeTitans.JSon
{
    /// <summary>
    /// IJSonWritable interface is the interface to be implemented by real classes
    /// to provide serialization support for them.
    /// </summary>
    public interface IJSonWritable
    {
        void Write(IJSonWriter output);
    }
}
