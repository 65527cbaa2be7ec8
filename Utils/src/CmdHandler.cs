/*
 * Defines a generic callback that receives one command value of any type T.
 */
namespace Utils;

public delegate void CmdHandler<T>(T cmd);
