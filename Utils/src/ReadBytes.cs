/*
 * Defines a callback that receives a name string together with a byte array.
 */
namespace Utils
{
    public delegate void Readbytes(string name, byte[] bytes);
}
