/*
 * Declares callback delegate shapes, a byte-buffer refresh interface and a two-value communication
 * state enum, with possible-null-assignment warnings turned off.
 */
#pragma warning disable CS8601
namespace Utils
{
    public delegate void ByteWriteHandler();

    public delegate void CmdResult(bool success);

    public delegate void CmdResultNotifyHandler(string Description);

    public interface IBufReader
    {
        void Fresh(byte[] bytes);
    }

    enum CommState
    {
        ng,
        ok
    }

}
