/*
 * Declares how a class fills itself from an already parsed IJSonObject.
 */
namespace CodeTitans.JSon
{
    /// <summary>
    /// Any class that implements IJSonReadable interface can be serialized/read from 
    /// JSON stream.
    /// </summary>
    public interface IJSonReadable
    {
        void Read(IJSonObject input);
    }
}
