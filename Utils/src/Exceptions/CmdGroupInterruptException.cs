/*
 * Exception for interrupting a command group, with or without an inner exception.
 */
namespace Utils.Exceptions
{
    /// <summary>
    /// 打断CmdGroup
    /// </summary>
    public class CmdGroupInterruptException : Exception
    {
        public CmdGroupInterruptException(string msg) : base(msg) { }

        public CmdGroupInterruptException(string msg, Exception err) : base(msg, err) { }
    }
}
