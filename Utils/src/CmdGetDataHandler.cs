/*
 * Defines a callback that receives a ushort version and a set of command bytes.
 */
using System.Collections.Generic;

namespace Utils;

public delegate void CmdGetDataHandler(ushort version, HashSet<byte> supported_cmds);
