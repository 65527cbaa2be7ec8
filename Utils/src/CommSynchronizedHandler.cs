/*
 * Defines a parameterless callback delegate that returns nothing.
 */
namespace Utils;

public delegate void CommSynchronizedHandler();
