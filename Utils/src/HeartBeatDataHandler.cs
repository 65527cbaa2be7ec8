/*
 * Defines a callback that receives a single ushort version value.
 */
namespace Utils;

public delegate void HeartBeatDataHandler(ushort version);
