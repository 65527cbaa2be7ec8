using System.Collections.Generic;

namespace Utils;

/// <summary>
/// Receives the version and the set of command codes that are supported.
/// </summary>
public delegate void CmdGetDataHandler(ushort verion, HashSet<byte> supported_cmds);
